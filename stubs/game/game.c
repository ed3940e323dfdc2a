/* Stand-in for the game: writes a line to game.log in its folder (the launcher starts it there)
   and stays up until it is ended, so the launcher can watch it. */
#include <stdio.h>
#include <time.h>
#include <unistd.h>

int main(void) {
    FILE *log = fopen("game.log", "a");
    if (log) {
        fprintf(log, "%ld the stand-in game is up, pid %d\n", (long)time(NULL), (int)getpid());
        fclose(log);
    }
    for (;;) pause();
}
