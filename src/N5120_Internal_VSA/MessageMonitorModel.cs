namespace Agilent.BasebandStudio.N5103.CommonUtilities
{
    /// <summary>
    /// Model of the message monitor
    /// </summary>
    public class MessageMonitorModel
    {
    }
}
