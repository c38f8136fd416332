/* Stands in for the native BVHSenderUtilityPlugin, whose open-file panel cannot be had here: it
 * prints the panel's title, reads one line from standard input as the chosen file's path and hands
 * it to the callback; at the end of input it hands on "", as a cancelled panel does. */
#include <stdio.h>
#include <string.h>

void RunOpenMotionFilePanel(const char *title, void (*callback)(const char *path))
{
    char path[4096];
    printf("%s\n", title);
    fflush(stdout);
    if (fgets(path, sizeof path, stdin) == NULL) path[0] = '\0';
    path[strcspn(path, "\r\n")] = '\0';
    callback(path);
}
