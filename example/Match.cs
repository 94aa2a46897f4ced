namespace BondrewdExample
{
    /// <summary>The match commands: start, spawn, aim, press, wait, give, hurt, status, ...</summary>
    public partial class Host
    {
        private bool ExecuteMatchCommand(string[] words)
        {
            return false;
        }
    }
}
