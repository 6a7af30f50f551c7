namespace CommunityInstaller
{
    class BuildComparer
    {
        public bool IsVersionSuperior(string existingVer, string newVer)
        {
            // Two integer builds compare numerically, so 120 is newer than 119; otherwise any
            // difference at all counts as newer.
            if (int.TryParse(newVer, out var newBuild) && int.TryParse(existingVer, out var existingBuild))
                return newBuild > existingBuild;

            return existingVer != newVer;
        }
    }
}
