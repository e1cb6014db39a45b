/*
 * Connectivity conditions, ExchangeConnected (1) and InternetConnected (2); zero matches no
 * member.
 */
namespace miriDor.Settings
{
    public enum ConditionType
    {
        ExchangeConnected = 1,
        InternetConnected = 2
    }
}
