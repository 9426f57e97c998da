/* Stand-in for Windows GDI (gdi32.dll) under Mono: only the calls EtcTextOutline makes.
   Under Mono a DC is libgdiplus's GpGraphics and an HFONT its GpFont; the face name is
   resolved through fontconfig and its glyphs are looked up with FreeType. */
#include <fontconfig/fontconfig.h>
#include <ft2build.h>
#include FT_FREETYPE_H

#define GDI_ERROR 0xFFFFFFFFu
#define GGI_MARK_NONEXISTING_GLYPHS 1u
#define SLOTS 64

int GdipGetFamily(void *font, void **family);
int GdipGetFamilyName(void *family, unsigned short name[32], unsigned short language);
int GdipDeleteFontFamily(void *family);

static struct { void *dc, *obj; } selected[SLOTS];

static int Find(void *dc)
{
    int i;
    for (i = 0; i < SLOTS; i++) if (selected[i].obj && selected[i].dc == dc) return i;
    return -1;
}

void *SelectObject(void *dc, void *obj)
{
    int i = Find(dc);
    void *old = i < 0 ? NULL : selected[i].obj;
    if (i < 0) for (i = 0; i < SLOTS && selected[i].obj; i++);
    if (i < SLOTS) { selected[i].dc = dc; selected[i].obj = obj; }
    return old;
}

int DeleteObject(void *obj)
{
    (void)obj;
    return 1;
}

unsigned int GetGlyphIndicesW(void *dc, const unsigned short *text, int count, unsigned short *glyphs, unsigned int flags)
{
    int i = Find(dc), len = 0, index = 0;
    unsigned int result = GDI_ERROR;
    unsigned short name[32] = {0};
    FcChar8 family[32 * 6 + 1], *file;
    FcPattern *pattern, *match;
    FcResult found;
    FT_Library library;
    FT_Face face;
    void *gpfamily;
    if (i < 0 || GdipGetFamily(selected[i].obj, &gpfamily) != 0) return GDI_ERROR;
    i = GdipGetFamilyName(gpfamily, name, 0);
    GdipDeleteFontFamily(gpfamily);
    if (i != 0) return GDI_ERROR;
    for (i = 0; i < 32 && name[i]; i++) len += FcUcs4ToUtf8(name[i], family + len);
    family[len] = 0;
    pattern = FcPatternBuild(NULL, FC_FAMILY, FcTypeString, family, (char *)NULL);
    FcConfigSubstitute(NULL, pattern, FcMatchPattern);
    FcDefaultSubstitute(pattern);
    match = FcFontMatch(NULL, pattern, &found);
    FcPatternDestroy(pattern);
    if (match && FcPatternGetString(match, FC_FILE, 0, &file) == FcResultMatch && FT_Init_FreeType(&library) == 0) {
        FcPatternGetInteger(match, FC_INDEX, 0, &index);
        if (FT_New_Face(library, (const char *)file, index, &face) == 0) {
            for (i = 0; i < count; i++) {
                FT_UInt glyph = FT_Get_Char_Index(face, text[i]);
                glyphs[i] = glyph ? glyph : (flags & GGI_MARK_NONEXISTING_GLYPHS) ? 0xFFFF : 0;
            }
            FT_Done_Face(face);
            result = (unsigned int)count;
        }
        FT_Done_FreeType(library);
    }
    if (match) FcPatternDestroy(match);
    return result;
}
