/*
 * Holds process-wide flags that record whether the install needs a logoff or a restart.
 */
namespace CommunityInstaller
{
    public static class InstallSideEffects
    {
        public static bool MustLogoff { get; set; }
        public static bool MustRestart { get; set; }
    }
}
