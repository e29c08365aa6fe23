namespace Brimeto.LORVAREL.GNSS
{
    public class Defines
    {
        // NetR9 protocol define
        // Define permenantly since the firmware is changed to opposite.
        public static bool IsPostReceiverTimeProtocolChanges = true;
    }
}
