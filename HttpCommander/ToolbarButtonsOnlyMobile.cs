/*
 * Five mobile toolbar button names, AddToFav 0 to UploadFromUrl 4.
 */
namespace HttpCommander {
    public enum ToolbarButtonsOnlyMobile {
        AddToFav,
        MultiSelect,
        ZipMenu,
        UploadMenu,
        UploadFromUrl
    };
}
