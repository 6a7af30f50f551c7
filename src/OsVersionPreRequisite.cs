/*
 * Checks one operating-system prerequisite. Each read of IsFullFilled queries the Windows version
 * again, evaluates Expression against it and logs the build number, UBR, installation type,
 * edition and the outcome.
 */
namespace CommunityInstaller
{
    /// <summary>
    /// Holds when this Windows version matches Expression, a WindowsOSVersionPredicate such as
    /// "[BuildNumber] >= 17134".
    /// </summary>
    public class OsVersionPreRequisite
    {
        private readonly ILog _log;

        public string Expression { get; set; }
        public string ErrorMessage { get; set; }

        public OsVersionPreRequisite(ILogManager logManager)
        {
            _log = logManager.GetLog<OsVersionPreRequisite>();
        }

        public bool IsFullFilled
        {
            get
            {
                // This lookup is not cached, so every check queries the system again.
                var version = WindowsOSVersion.Get();
                var result = new WindowsOSVersionPredicate(Expression).Match(version);
                _log.LogOut($"Windows build {version.BuildNumber}.{version.UBR} ({version.InstallationType}, {version.EditionID}) " +
                            (result ? "matches " : "does not match ") + Expression);
                return result;
            }
        }
    }
}
