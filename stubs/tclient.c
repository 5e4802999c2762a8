/* Stand-in for the 4Story game client TClient.exe, which cannot be had here.
   Build: gcc -o TClient.exe stubs/tclient.c
   Appends a line with its arguments and working folder to tclient.log there, then runs until it is ended. */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv) {
    char folder[4096];
    FILE *log = fopen("tclient.log", "a");
    if (!log || !getcwd(folder, sizeof folder)) return 1;
    fprintf(log, "started in %s with", folder);
    for (int i = 1; i < argc; i++) fprintf(log, " %s", argv[i]);
    fputc('\n', log);
    fclose(log);
    for (;;) pause();
}
