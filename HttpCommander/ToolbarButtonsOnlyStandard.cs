/*
 * Seventeen standard toolbar button names, numbered 0 to 16 in declaration order.
 */
namespace HttpCommander {
    public enum ToolbarButtonsOnlyStandard {
        Versioning, Logo, Folders, View, Clouds, More, Administration, Settings, FlashPreview, MSOEdit, OOOEdit, PixlrEdit, SyncWebFolders, SendEmail, VideoConvert, PlayVideoFlash, Favorites
    };
}
