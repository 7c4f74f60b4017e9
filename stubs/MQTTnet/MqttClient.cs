// Stand-in for the MQTTnet 3.x client (not served for net48): only the members MQTTnetHandler
// calls, as a small MQTT 3.1.1 client over TLS. CONNECT with client id and credentials, SUBSCRIBE,
// PUBLISH at QoS 2, incoming PUBLISH to the received handler, keep-alive and DISCONNECT.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.Options;
using MQTTnet.Client.Subscribing;

namespace MQTTnet
{
    public class MqttFactory
    {
        public Client.IMqttClient CreateMqttClient()
        {
            return new Client.MqttClient();
        }
    }

    /// <summary>
    /// MQTTnet's MqttQualityOfServiceLevel also has AtLeastOnce = 1, but this stub's enum has no
    /// member for the value 1.
    /// </summary>
    public enum MqttQualityOfServiceLevel
    {
        AtMostOnce = 0,
        ExactlyOnce = 2
    }

    public class MqttApplicationMessage
    {
        public string Topic { get; set; }
        public byte[] Payload { get; set; }
        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
    }

    public class MqttApplicationMessageBuilder
    {
        private readonly MqttApplicationMessage message = new MqttApplicationMessage { Payload = new byte[0] };

        public MqttApplicationMessageBuilder WithTopic(string topic)
        {
            message.Topic = topic;
            return this;
        }

        public MqttApplicationMessageBuilder WithPayload(byte[] payload)
        {
            message.Payload = payload ?? new byte[0];
            return this;
        }

        public MqttApplicationMessageBuilder WithPayload(string payload)
        {
            return WithPayload(Encoding.UTF8.GetBytes(payload ?? ""));
        }

        public MqttApplicationMessageBuilder WithExactlyOnceQoS()
        {
            message.QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce;
            return this;
        }

        public MqttApplicationMessage Build()
        {
            return message;
        }
    }

    public class MqttTopicFilter
    {
        public string Topic { get; set; }
        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
    }

    public class MqttTopicFilterBuilder
    {
        private readonly MqttTopicFilter filter = new MqttTopicFilter();

        public MqttTopicFilterBuilder WithTopic(string topic)
        {
            filter.Topic = topic;
            return this;
        }

        public MqttTopicFilter Build()
        {
            return filter;
        }
    }

    public class MqttApplicationMessageReceivedEventArgs : EventArgs
    {
        public MqttApplicationMessage ApplicationMessage { get; set; }
    }
}

namespace MQTTnet.Client.Options
{
    public class MqttClientOptions
    {
        public string ClientId { get; set; }
        public string Server { get; set; }
        public int Port { get; set; } = 1883;
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool UseTls { get; set; }
        public TimeSpan KeepAlivePeriod { get; set; } = TimeSpan.FromSeconds(15);
    }

    public class MqttClientOptionsBuilder
    {
        private readonly MqttClientOptions options = new MqttClientOptions();

        public MqttClientOptionsBuilder WithClientId(string clientId)
        {
            options.ClientId = clientId;
            return this;
        }

        public MqttClientOptionsBuilder WithTcpServer(string server, int port)
        {
            options.Server = server;
            options.Port = port;
            return this;
        }

        public MqttClientOptionsBuilder WithCredentials(string userName, string password)
        {
            options.UserName = userName;
            options.Password = password;
            return this;
        }

        public MqttClientOptionsBuilder WithTls()
        {
            options.UseTls = true;
            return this;
        }

        public MqttClientOptions Build()
        {
            return options;
        }
    }
}

namespace MQTTnet.Client.Connecting
{
    public class MqttClientConnectedEventArgs : EventArgs
    {
    }
}

namespace MQTTnet.Client.Disconnecting
{
    public class MqttClientDisconnectedEventArgs : EventArgs
    {
    }
}

namespace MQTTnet.Client.Subscribing
{
    public enum MqttClientSubscribeResultCode
    {
        GrantedQoS0 = 0,
        GrantedQoS1 = 1,
        GrantedQoS2 = 2,
        UnspecifiedError = 0x80
    }

    public class MqttClientSubscribeResultItem
    {
        public MqttTopicFilter TopicFilter { get; set; }
        public MqttClientSubscribeResultCode ResultCode { get; set; }
    }

    public class MqttClientSubscribeResult
    {
        public System.Collections.Generic.List<MqttClientSubscribeResultItem> Items { get; } =
            new System.Collections.Generic.List<MqttClientSubscribeResultItem>();
    }
}

namespace MQTTnet.Client
{
    public interface IMqttClient : IDisposable
    {
        bool IsConnected { get; }
        Task ConnectAsync(MqttClientOptions options, CancellationToken cancellationToken);
        Task DisconnectAsync();
        Task<MqttClientSubscribeResult> SubscribeAsync(MqttTopicFilter topicFilter);
        /// <summary>
        /// MQTTnet's PublishAsync gives a Task&lt;MqttClientPublishResult&gt;, while this stub
        /// returns a plain Task that carries no result.
        /// </summary>
        Task PublishAsync(MqttApplicationMessage message);
        IMqttClient UseConnectedHandler(Func<MqttClientConnectedEventArgs, Task> handler);
        IMqttClient UseDisconnectedHandler(Action<MqttClientDisconnectedEventArgs> handler);
        IMqttClient UseApplicationMessageReceivedHandler(Action<MqttApplicationMessageReceivedEventArgs> handler);
    }

    internal class MqttClient : IMqttClient
    {
        private const byte CONNECT = 1, CONNACK = 2, PUBLISH = 3, PUBREC = 5, PUBREL = 6,
            PUBCOMP = 7, SUBSCRIBE = 8, SUBACK = 9, PINGREQ = 12, PINGRESP = 13, DISCONNECT = 14;

        private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<int, TaskCompletionSource<byte[]>> waiting =
            new ConcurrentDictionary<int, TaskCompletionSource<byte[]>>();
        private Func<MqttClientConnectedEventArgs, Task> connectedHandler;
        private Action<MqttClientDisconnectedEventArgs> disconnectedHandler;
        private Action<MqttApplicationMessageReceivedEventArgs> receivedHandler;
        private TcpClient tcp;
        private Stream stream;
        private Timer keepAlive;
        private int packetId;
        private volatile bool connected;

        public bool IsConnected => connected;

        public IMqttClient UseConnectedHandler(Func<MqttClientConnectedEventArgs, Task> handler)
        {
            connectedHandler = handler;
            return this;
        }

        public IMqttClient UseDisconnectedHandler(Action<MqttClientDisconnectedEventArgs> handler)
        {
            disconnectedHandler = handler;
            return this;
        }

        public IMqttClient UseApplicationMessageReceivedHandler(Action<MqttApplicationMessageReceivedEventArgs> handler)
        {
            receivedHandler = handler;
            return this;
        }

        /// <summary>
        /// This stub never reads cancellationToken, so the connect can't be cancelled through it;
        /// MQTTnet's ConnectAsync does honour the token.
        /// </summary>
        public async Task ConnectAsync(MqttClientOptions options, CancellationToken cancellationToken)
        {
            Close();
            tcp = new TcpClient();
            await tcp.ConnectAsync(options.Server, options.Port);
            stream = tcp.GetStream();
            if (options.UseTls)
            {
                // The server certificate is checked against the system's trust store.
                var ssl = new SslStream(stream, false);
                await ssl.AuthenticateAsClientAsync(options.Server);
                stream = ssl;
            }

            var body = new MemoryStream();
            WriteString(body, "MQTT");
            body.WriteByte(4);
            byte flags = 0x02; // clean session
            if (options.UserName != null) flags |= 0x80;
            if (options.Password != null) flags |= 0x40;
            body.WriteByte(flags);
            var seconds = (int)options.KeepAlivePeriod.TotalSeconds;
            body.WriteByte((byte)(seconds >> 8));
            body.WriteByte((byte)seconds);
            WriteString(body, options.ClientId ?? Guid.NewGuid().ToString("N"));
            if (options.UserName != null) WriteString(body, options.UserName);
            if (options.Password != null) WriteString(body, options.Password);

            var connack = Expect(CONNACK, 0);
            await WritePacket(CONNECT << 4, body.ToArray());
            var reader = tcp;
            var input = stream;
            _ = Task.Run(() => ReadLoop(reader, input));
            var answer = await WithTimeout(connack.Task, options.KeepAlivePeriod);
            if (answer[1] != 0)
            {
                Close();
                throw new IOException("MQTT connection refused, return code " + answer[1]);
            }

            connected = true;
            keepAlive = new Timer(_ => Ping(), null, seconds * 500, seconds * 500);
            if (connectedHandler != null)
            {
                await connectedHandler(new MqttClientConnectedEventArgs());
            }
        }

        /// <summary>
        /// In this stub, a disconnect asked for here never reaches the disconnected handler. Close
        /// clears tcp first, so the read loop's owner check returns early; MQTTnet's client calls
        /// that handler on this path as well.
        /// </summary>
        public async Task DisconnectAsync()
        {
            if (connected)
            {
                connected = false;
                try
                {
                    await WritePacket(DISCONNECT << 4, new byte[0]);
                }
                catch (IOException)
                {
                    // already gone
                }
            }
            Close();
        }

        public async Task<MqttClientSubscribeResult> SubscribeAsync(MqttTopicFilter topicFilter)
        {
            var id = NextPacketId();
            var body = new MemoryStream();
            body.WriteByte((byte)(id >> 8));
            body.WriteByte((byte)id);
            WriteString(body, topicFilter.Topic);
            body.WriteByte((byte)topicFilter.QualityOfServiceLevel);
            var suback = Expect(SUBACK, id);
            await WritePacket(SUBSCRIBE << 4 | 0x02, body.ToArray());
            var answer = await WithTimeout(suback.Task, TimeSpan.FromSeconds(10));
            var result = new MqttClientSubscribeResult();
            result.Items.Add(new MqttClientSubscribeResultItem
            {
                TopicFilter = topicFilter,
                ResultCode = (MqttClientSubscribeResultCode)answer[2]
            });
            return result;
        }

        public async Task PublishAsync(MqttApplicationMessage message)
        {
            var qos = (int)message.QualityOfServiceLevel;
            var id = qos > 0 ? NextPacketId() : 0;
            var body = new MemoryStream();
            WriteString(body, message.Topic);
            if (qos > 0)
            {
                body.WriteByte((byte)(id >> 8));
                body.WriteByte((byte)id);
            }
            body.Write(message.Payload, 0, message.Payload.Length);

            var pubrec = qos == 0 ? null : Expect(PUBREC, id);
            await WritePacket(PUBLISH << 4 | qos << 1, body.ToArray());
            if (pubrec == null) return;
            await WithTimeout(pubrec.Task, TimeSpan.FromSeconds(10));
            var pubcomp = Expect(PUBCOMP, id);
            await WritePacket(PUBREL << 4 | 0x02, new[] { (byte)(id >> 8), (byte)id });
            await WithTimeout(pubcomp.Task, TimeSpan.FromSeconds(10));
        }

        public void Dispose()
        {
            connected = false;
            Close();
        }

        private void ReadLoop(TcpClient owner, Stream input)
        {
            Exception failure = null;
            try
            {
                while (true)
                {
                    var first = input.ReadByte();
                    if (first < 0) break;
                    int length = 0, shift = 0, b;
                    do
                    {
                        b = input.ReadByte();
                        if (b < 0) throw new EndOfStreamException();
                        length |= (b & 0x7F) << shift;
                        shift += 7;
                    } while ((b & 0x80) != 0);
                    var body = new byte[length];
                    for (var read = 0; read < length;)
                    {
                        var n = input.Read(body, read, length - read);
                        if (n <= 0) throw new EndOfStreamException();
                        read += n;
                    }
                    // Only the packet type reaches Dispatch. The low four bits of the first byte,
                    // which hold a PUBLISH's dup, QoS and retain flags, are dropped, so a QoS 1 or
                    // 2 message from the broker would have its packet id read as the start of the
                    // payload and would get no answer; MQTTnet reads that id and acknowledges the
                    // message.
                    Dispatch(first >> 4, body);
                }
            }
            catch (Exception e)
            {
                failure = e;
            }

            // Only the link that is still the current one reports its loss.
            if (owner != tcp) return;
            var wasConnected = connected;
            connected = false;
            foreach (var pending in waiting.Values)
            {
                pending.TrySetException(new IOException("MQTT connection lost", failure));
            }
            waiting.Clear();
            Close();
            if (wasConnected)
            {
                disconnectedHandler?.Invoke(new MqttClientDisconnectedEventArgs());
            }
        }

        private void Dispatch(int type, byte[] body)
        {
            switch (type)
            {
                case PUBLISH:
                    var topicLength = body[0] << 8 | body[1];
                    var topic = Encoding.UTF8.GetString(body, 2, topicLength);
                    // Every subscription is at QoS 0, so the broker sends no packet id and wants
                    // no answer.
                    var start = 2 + topicLength;
                    var payload = new byte[body.Length - start];
                    Array.Copy(body, start, payload, 0, payload.Length);
                    var handler = receivedHandler;
                    Task.Run(() => handler?.Invoke(new MqttApplicationMessageReceivedEventArgs
                    {
                        ApplicationMessage = new MqttApplicationMessage
                        {
                            Topic = topic,
                            Payload = payload
                        }
                    }));
                    break;
                case CONNACK:
                    Complete(CONNACK, 0, body);
                    break;
                case PINGRESP:
                    break;
                default:
                    Complete(type, body[0] << 8 | body[1], body);
                    break;
            }
        }

        private TaskCompletionSource<byte[]> Expect(int type, int id)
        {
            var source = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            waiting[type << 16 | id] = source;
            return source;
        }

        private void Complete(int type, int id, byte[] body)
        {
            if (waiting.TryRemove(type << 16 | id, out var source))
            {
                source.TrySetResult(body);
            }
        }

        private static async Task<byte[]> WithTimeout(Task<byte[]> task, TimeSpan timeout)
        {
            if (await Task.WhenAny(task, Task.Delay(timeout)) != task)
            {
                throw new TimeoutException("No answer from the MQTT server");
            }
            return await task;
        }

        private async void Ping()
        {
            try
            {
                if (connected) await WritePacket(PINGREQ << 4, new byte[0]);
            }
            catch (Exception)
            {
                // the read loop reports the lost link
            }
        }

        private async Task WritePacket(int header, byte[] body)
        {
            var packet = new MemoryStream();
            packet.WriteByte((byte)header);
            var length = body.Length;
            do
            {
                var b = length & 0x7F;
                length >>= 7;
                packet.WriteByte((byte)(length > 0 ? b | 0x80 : b));
            } while (length > 0);
            packet.Write(body, 0, body.Length);

            var target = stream ?? throw new IOException("Not connected to an MQTT server");
            await writeLock.WaitAsync();
            try
            {
                await target.WriteAsync(packet.ToArray(), 0, (int)packet.Length);
                await target.FlushAsync();
            }
            finally
            {
                writeLock.Release();
            }
        }

        private int NextPacketId()
        {
            return Interlocked.Increment(ref packetId) % 0xFFFF + 1;
        }

        private static void WriteString(Stream s, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            s.WriteByte((byte)(bytes.Length >> 8));
            s.WriteByte((byte)bytes.Length);
            s.Write(bytes, 0, bytes.Length);
        }

        private void Close()
        {
            keepAlive?.Dispose();
            keepAlive = null;
            var old = tcp;
            tcp = null;
            stream?.Dispose();
            stream = null;
            old?.Close();
        }
    }
}
