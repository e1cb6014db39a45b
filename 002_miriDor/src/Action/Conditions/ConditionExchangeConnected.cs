/*
 * Condition whose State says whether the Outlook session counts as connected, read from the
 * session's ExchangeConnectionMode each time Evaluate runs. Online and the cached-connected modes
 * give true; offline and disconnected modes give false.
 */
using Microsoft.Office.Interop.Outlook;
using miriDor.Settings;
using miriDor.Utilities.Logging;

namespace miriDor.Action.Conditions
{
    internal class ConditionExchangeConnected : Condition
    {
        private const ConditionType TYPE = ConditionType.ExchangeConnected;

        private Application outlookApp { get; set; }

        public ConditionExchangeConnected(Application outlookApp) : base(ConditionType.ExchangeConnected)
        {
            this.outlookApp = outlookApp;
        }

        public override void Evaluate()
        {
            switch (outlookApp.Session.ExchangeConnectionMode)
            {
                // The drizzle, full and headers cached modes all mean a live link to the server,
                // so each sets State to true.
                case OlExchangeConnectionMode.olCachedConnectedDrizzle:
                    State = true;
                    break;
                case OlExchangeConnectionMode.olCachedConnectedFull:
                    State = true;
                    break;
                case OlExchangeConnectionMode.olCachedConnectedHeaders:
                    State = true;
                    break;
                case OlExchangeConnectionMode.olCachedDisconnected:
                    State = false;
                    break;
                case OlExchangeConnectionMode.olCachedOffline:
                    State = false;
                    break;
                case OlExchangeConnectionMode.olDisconnected:
                    State = false;
                    break;
                // A profile with no Exchange account is treated as connected, so this condition
                // does not stay false for it.
                case OlExchangeConnectionMode.olNoExchange:
                    State = true;
                    break;
                case OlExchangeConnectionMode.olOffline:
                    State = false;
                    break;
                case OlExchangeConnectionMode.olOnline:
                    State = true;
                    break;
                // A mode outside the listed values is logged as an end-user error and treated as
                // not connected.
                default:
                    Logger.Log("ConditionExchangeConnected - not possible to determine Exchange Connection", LogLevel.enduser, false, Severity.error);
                    State = false;
                    break;
            }
        }
    }
}
