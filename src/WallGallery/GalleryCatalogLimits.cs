/*
 * Fixed caps on how many entries and how many bytes a gallery catalog listing may hold.
 */
using System.Web.Script.Serialization;

namespace WallGallery {
    public static class GalleryCatalogLimits {
        public const int MaxEntries = 10000;
        public const int MaxBytes = 16777216;
    }
}
