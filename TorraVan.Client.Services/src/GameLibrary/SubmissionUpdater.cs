using TorraVan.Client.Core.Models;

namespace TorraVan.Client.Services.GameLibrary;

public static class SubmissionUpdater
{
    /// <summary>
    /// A new version can be uploaded only for an approved submission that has become a game.
    /// </summary>
    public static bool CanCreateUpdate(SubmissionRecord submission)
    {
        return submission.GameId is > 0
            && string.Equals(submission.Status?.Trim(), "approved", StringComparison.OrdinalIgnoreCase);
    }
}
