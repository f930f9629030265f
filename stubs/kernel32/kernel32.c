/* Plain stand-in for the three Windows console calls of kernel32 that XmlRciNetDemo's GetChar
   makes. The console mode is only kept in a variable (line and echo input on at first) and every
   call succeeds; no terminal setting is changed, since in a terminal Mono's own console driver
   already returns a single key from Console.Read. */
#include <stdint.h>

static uint32_t console_mode = 2 | 4; /* ENABLE_LINE_INPUT | ENABLE_ECHO_INPUT */

intptr_t GetStdHandle(intptr_t whichHandle)
{
    return whichHandle;
}

int GetConsoleMode(intptr_t handle, uint32_t *mode)
{
    *mode = console_mode;
    return 1;
}

int SetConsoleMode(intptr_t handle, uint32_t mode)
{
    console_mode = mode;
    return 1;
}
