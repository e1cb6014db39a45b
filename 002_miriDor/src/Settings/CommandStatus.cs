/*
 * Command states run from New (1) to Completed (4); zero is unnamed.
 */
namespace miriDor.Settings
{
    public enum CommandStatus
    {
        New = 1,
        InProcess = 2,
        Error = 3,
        Completed = 4
    }
}
