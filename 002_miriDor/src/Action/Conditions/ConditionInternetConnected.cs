/*
 * Condition whose State is set from SystemInfo.IsInternetConnected on each Evaluate; ForceEvaluate
 * runs the same check on demand.
 */
using Microsoft.Office.Interop.Outlook;
using miriDor.Settings;
using miriDor.Utilities;
using miriDor.Utilities.Logging;

namespace miriDor.Action.Conditions
{
    internal class ConditionInternetConnected : Condition
    {
        private const ConditionType TYPE = ConditionType.InternetConnected;

        private int counter { get; set; }
        public ConditionInternetConnected() : base(ConditionType.InternetConnected){}

        public override void Evaluate()
        {
            State = SystemInfo.IsInternetConnected();
        }

        public void ForceEvaluate()
        {
            Evaluate();
        }
    }
}
