/*
 * Plain record that StartupTaskManager.GetStatus fills from the registered sign-in task: whether
 * it exists and is enabled, which executable and account it names, and whether those match the
 * running executable and the current user.
 */
namespace DecoyBell
{
    internal sealed class StartupTaskStatus
    {
        public bool IsRegistered { get; set; }
        public bool IsEnabled { get; set; }
        public string RegisteredExecutablePath { get; set; }
        public string RegisteredUserSid { get; set; }
        public bool MatchesCurrentUser { get; set; }
        public bool MatchesCurrentExecutable { get; set; }
    }
}
