/*
 * Contract shared by the alert handlers: receive alerts, take configuration, and get a completion
 * signal.
 */
namespace ESPAService
{
	internal interface IAlertHandler
	{
		void HandleAlert(CookedESPAInfo e);

		void SetConfig(ConfigInformation c);

		void ComCompleted();
	}
}
