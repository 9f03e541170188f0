/* Stand-in for the Empresa Modelo agent, NexusRemoteAgent.exe: a native process that only stays running
   until it is ended, so that the installer can start it and the uninstaller can find it by its name. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
