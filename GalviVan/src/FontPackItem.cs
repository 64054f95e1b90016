/*
 * Plain data record holding a font pack's name, URLs and file.
 */
namespace GalviVan {
    public class FontPackItem { public string Name; public string[] Urls; public string File; }
}
