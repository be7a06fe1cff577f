namespace RalviTor.Src.Modules
{
    public class CommandHandle
    {
        public static string Received(string message)
        {
            return null;
        }
    }
}
