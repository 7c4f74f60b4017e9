/*
 * Publishes alerts, a completion status and communication errors to an MQTT broker, and turns
 * incoming reconfig and token messages into the callbacks set by SetConfigCallback and
 * SetTokenCallback. The constructor starts a 15-second timer that reconnects while MQTT is enabled
 * and the client is down. It also registers a connected handler that subscribes to the reconfig
 * and token topics on every connect. SetConfig supplies the topic and credentials, may connect at
 * once, and installs the message and disconnect handlers. The publish methods drop messages while
 * disconnected and log failures instead of throwing.
 */
using BMAInfoService;
using ESPAService;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.Options;
using MQTTnet.Client.Subscribing;
using Newtonsoft.Json;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace BMAInfoService.Handler
{
	internal class MQTTnetHandler : IAlertHandler, IDisposable
	{
		private readonly IMqttClient mqttClient;
		private readonly Log log;
		private readonly MqttFactory factory = new MqttFactory();

		/// <summary>
		/// Set only in SetConfig, from whether a user name is configured; while false,
		/// CheckConnection never reconnects.
		/// </summary>
		private bool mqttEnabled = false;

		/// <summary>
		/// Prefix for every published topic and for the reconfig subscription; SetConfig replaces
		/// it only when a non-null topic is given.
		/// </summary>
		private string mainTopic = "BMAInfo";

		private string mqttUser;
		private string mqttPass;

		/// <summary>
		/// AutoReset makes this fire every 15 seconds until Dispose stops it.
		/// </summary>
		private readonly System.Timers.Timer timer = new System.Timers.Timer(15000);

		private Action doConfigCompleted;
		private Action<string> doTokenReceived;

		public MQTTnetHandler(Log log)
		{
			this.log = log;
			mqttClient = factory.CreateMqttClient();

			timer.Elapsed += CheckConnection;
			timer.AutoReset = true;
			timer.Enabled = true;

			// Runs after each successful connect, so the subscriptions are renewed on every
			// reconnect, using mainTopic as it stands at that moment.
			mqttClient.UseConnectedHandler(async e =>
			{
				await mqttClient.SubscribeAsync(
					new MqttTopicFilterBuilder()
						.WithTopic(mainTopic + "/reconfig/#")
						.Build());

				log.Debug("MQTT subscribed to " + mainTopic + "/reconfig", 0, 0);

				// Only the result of this second subscription is logged.
				MqttClientSubscribeResult result = await mqttClient.SubscribeAsync(
					new MqttTopicFilterBuilder()
						.WithTopic("token/bmaInfo/#")
						.Build());

				foreach (var item in result.Items)
				{
					log.Debug("SubscribeResult: " + item.TopicFilter.Topic + ":" + item.ResultCode.ToString(), Log.ID_MQTT, Log.CATEGORY_NETWORK);
				}
			});
		}

		public void SetConfigCallback(Action doConfigCompleted)
		{
			this.doConfigCompleted = doConfigCompleted;
		}

		public void SetTokenCallback(Action<string> doTokenReceived)
		{
			this.doTokenReceived = doTokenReceived;
		}

		/// <summary>
		/// As an async void method its errors cannot reach the caller, so they are caught and
		/// logged here.
		/// </summary>
		public async void ComCompleted()
		{
			try
			{
				var status = new MqttApplicationMessageBuilder()
					.WithTopic(mainTopic + "/Status")
					.WithPayload(Encoding.UTF8.GetBytes("c"))
					.WithExactlyOnceQoS()
					.Build();

				// While disconnected the message is dropped, not queued.
				if (mqttClient.IsConnected)
				{
					await mqttClient.PublishAsync(status);
				}
			}
			catch (Exception e)
			{
				log.Error("MQTTnetHandler: ComCompleted  failed:" + e.ToString(), Log.ID_DATA,
					Log.CATEGORY_NETWORK);
			}
		}

		public async void HandleAlert(CookedESPAInfo e)
		{
			try
			{
				string data = JsonConvert.SerializeObject(e);

				// Example: with the default topic, Type "Alarm" and Line "12", the topic is
				// "BMAInfo/Alarm/12".
				var topic = mainTopic + "/" + e.Type + "/" + e.Line;
				var message = new MqttApplicationMessageBuilder()
					.WithTopic(topic)
					.WithPayload(data)
					.WithExactlyOnceQoS()
					.Build();

				if (mqttClient.IsConnected)
				{
					await mqttClient.PublishAsync(message);
				}
			}
			catch (Exception ex)
			{
				log.Error("MQTTnetHandler: HandleAlert  failed:" + ex.ToString(), Log.ID_DATA,
					Log.CATEGORY_NETWORK);
			}

		}

		public async void HandleSendError(CommErrorCommunication cec)
		{
			try
			{
				string data = JsonConvert.SerializeObject(cec);

				// Every error goes to this one topic, whatever the alert type.
				var topic = mainTopic + "/CommunicationError";
				var message = new MqttApplicationMessageBuilder()
					.WithTopic(topic)
					.WithPayload(data)
					.WithExactlyOnceQoS()
					.Build();

				if (mqttClient.IsConnected)
				{
					await mqttClient.PublishAsync(message);
				}
			}
			catch (Exception ex)
			{
				log.Error("MQTTnetHandler: HandleAlert  failed:" + ex.ToString(), Log.ID_DATA,
					Log.CATEGORY_NETWORK);
			}
		}

		/// <summary>
		/// Timer callback; a failed connect is only logged, so the next tick retries.
		/// </summary>
		private async void CheckConnection(object sender, ElapsedEventArgs e)
		{
			if (mqttEnabled && !mqttClient.IsConnected)
			{
				await ConnectToServer();
			}
		}

		private async Task ConnectToServer()
		{
			// The client id comes from the machine name; the credentials are those last stored by
			// SetConfig.
			var options = new MqttClientOptionsBuilder()
			  .WithClientId("Server_" + Environment.MachineName)
			  .WithTcpServer("bmaInfo.mqtt-broker.example", 28882)
			  .WithCredentials(mqttUser, mqttPass)
			  .WithTls()
			  .Build();

			try
			{
				await mqttClient.ConnectAsync(options, CancellationToken.None);

				log.Debug("MQTTnetHanlder: Connected successfully to MQTT server!", Log.ID_MQTT, Log.CATEGORY_NETWORK);
			}
			catch (Exception)
			{
				log.Error("MQTTnetHandler.SetConfig: connect to mqtt-broker.example on port 28882 failed! Please check firewall.", Log.ID_MQTT, Log.CATEGORY_NETWORK);
			}
		}

		public async void SetConfig(ConfigInformation c)
		{
			if (c.MqttMainTopic != null)
			{
				mainTopic = c.MqttMainTopic;
			}

			// Credentials and handlers are applied only while disconnected; once connected, later
			// calls change only mainTopic.
			if (!mqttClient.IsConnected)
			{
				// The timer's reconnect follows whether a user is set, while the immediate connect
				// below follows c.MqttEnabled.
				mqttEnabled = (c.MqttUser != null );
				mqttUser = c.MqttUser;
				mqttPass = c.MqttPassword;

				if (c.MqttEnabled && !mqttClient.IsConnected)
				{
					await ConnectToServer();
				}

				mqttClient.UseApplicationMessageReceivedHandler(e =>
				{
					log.Debug("Found mqtt-message: " + e.ApplicationMessage.Topic, Log.ID_MQTT, Log.CATEGORY_NETWORK);

					// Only an exact match triggers, so a message on a deeper topic matched by the
					// "/reconfig/#" filter is logged but ignored.
					if ((mainTopic + "/reconfig").Equals(e.ApplicationMessage.Topic))
					{
						log.Debug("Found reconfigure event.", 0 , 0);
						doConfigCompleted?.Invoke();
					}
					else if ("token/bmaInfo".Equals(e.ApplicationMessage.Topic))
					{
						// The UTF-8 payload is passed on as the token text.
						doTokenReceived?.Invoke(Encoding.UTF8.GetString(e.ApplicationMessage.Payload));
					}

				});

				mqttClient.UseDisconnectedHandler(e =>
				{
					log.Warning("Disconnected from MQTT server!", Log.ID_MQTT, Log.CATEGORY_NETWORK);
				});
			}
		}

		/// <summary>
		/// The timer is stopped first so CheckConnection cannot start a reconnect; being async
		/// void, this returns before the disconnect finishes.
		/// </summary>
		public async void Dispose()
		{
			timer.Stop();
			timer.Dispose();

			await mqttClient.DisconnectAsync();
			mqttClient.Dispose();
		}
	}
}
