/*
 * Stand-in for Windows' Shell32.dll, of which the installer calls SHGetSpecialFolderPath only: not
 * the real library. It answers folders under the user's home, made when missing as Windows always
 * has them: CSIDL_PROGRAMS (23) is "$HOME/Start Menu/Programs" and CSIDL_COMMON_DESKTOPDIRECTORY
 * (25) is "$HOME/Desktop". Other folders are not known, and the call returns 0 for them.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define MAX_PATH 250

static void make_folders(const char *path)
{
    char partial[MAX_PATH];
    for (size_t i = 1; path[i] != '\0' && i < sizeof partial; i++) {
        if (path[i] == '/') {
            memcpy(partial, path, i);
            partial[i] = '\0';
            mkdir(partial, 0755);
        }
    }
    mkdir(path, 0755);
}

int SHGetSpecialFolderPath(void *owner, char *path, int folder, int create)
{
    const char *home = getenv("HOME");
    const char *name;
    (void)owner;
    (void)create;
    if (folder == 23)
        name = "Start Menu/Programs";
    else if (folder == 25)
        name = "Desktop";
    else
        return 0;
    snprintf(path, MAX_PATH, "%s/%s", home != NULL ? home : "/tmp", name);
    make_folders(path);
    return 1;
}
