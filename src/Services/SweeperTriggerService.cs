using System;
using alreTia.Models;

namespace alreTia.Services
{
    /// <summary>
    /// Picks the sweeper that a jingle slot without a fixed file plays.
    /// </summary>
    public class SweeperTriggerService
    {
        private static readonly Lazy<SweeperTriggerService> _instance = new Lazy<SweeperTriggerService>(() => new SweeperTriggerService());
        public static SweeperTriggerService Instance => _instance.Value;

        private SweeperTriggerService() { }

        /// <summary>
        /// A random audio file of the folder (subfolders included), or of the sweeper category
        /// folder when none is given; null when there is none.
        /// </summary>
        public string? PickSweeperFile(string? folderPath = null)
        {
            var files = RotationEngineService.GetAudioFiles(string.IsNullOrWhiteSpace(folderPath) ? AppStationSettings.GetCategoryFolder(RadioAudioCategory.Sweeper) : folderPath);
            return files.Count == 0 ? null : files[Random.Shared.Next(files.Count)];
        }
    }
}
