/*
 * Stand-in for the Windows shell, user and theme libraries (shell32.dll, user32.dll, uxtheme.dll)
 * that WindowsAppearance calls from the classic program. Mono on Linux has none of them; the
 * classic program's .config maps those DLL names to this library. It answers "no icon" and
 * "no theme", so WindowsAppearance takes its own fallbacks: the application icon for every
 * file type and the flat selection colours.
 */
#include <stddef.h>
#include <stdint.h>
#include <string.h>

/* No icon: the info block comes back zeroed and the call reports failure. */
intptr_t SHGetFileInfo(const void *path, uint32_t attributes, void *info, uint32_t size, uint32_t flags)
{
    (void)path; (void)attributes; (void)flags;
    if (info != NULL) memset(info, 0, size);
    return 0;
}

intptr_t SHGetFileInfoW(const void *path, uint32_t attributes, void *info, uint32_t size, uint32_t flags)
{
    return SHGetFileInfo(path, attributes, info, size, flags);
}

/* Nothing was handed out, so there is nothing to destroy. */
int32_t DestroyIcon(void *icon)
{
    (void)icon;
    return 0;
}

/* No theme: a null handle, which DrawSelection takes as "paint the selection yourself". */
void *OpenThemeData(void *window, const void *classes)
{
    (void)window; (void)classes;
    return NULL;
}

int32_t CloseThemeData(void *theme)
{
    (void)theme;
    return 0;
}

/* The window keeps its default look; S_OK. */
int32_t SetWindowTheme(void *window, const void *app, const void *list)
{
    (void)window; (void)app; (void)list;
    return 0;
}

/* E_HANDLE: there is no theme to draw with. */
int32_t DrawThemeBackground(void *theme, void *dc, int32_t part, int32_t state, const void *rect, const void *clip)
{
    (void)theme; (void)dc; (void)part; (void)state; (void)rect; (void)clip;
    return (int32_t)0x80070006u;
}
