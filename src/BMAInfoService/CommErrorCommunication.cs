/*
 * Carries an alert, a token and an error text, serialized to JSON by
 * MQTTnetHandler.HandleSendError.
 */
using ESPAService;
using Newtonsoft.Json;

namespace BMAInfoService
{
    class CommErrorCommunication
    {
        public CookedESPAInfo CookedESPAInfo { get; set; }

        public string Token { get; set; }
        public string ErrorMessage { get; set; }
    }

}
