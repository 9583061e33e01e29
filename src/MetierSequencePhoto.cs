using System.Threading;

namespace norroZo
{
    /// <summary>
    /// Séquencement des traitements de photos.
    /// </summary>
    internal static class MetierSequencePhoto
    {
        /// <summary>
        /// Limite le nombre de téléchargements simultanés de photos auprès du service parent.
        /// </summary>
        public static readonly Semaphore _DownloadPhotoFromParentSync = new Semaphore(4, 4);
    }
}
