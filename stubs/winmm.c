/* Stand-in for Windows' winmm.dll PlaySound, which the program calls through [DllImport].
   There is no Windows sound here: it says on standard error which file it was asked to play
   and answers whether that file exists. Mapped from winmm.dll by a <dllmap> in Zim.exe.config. */
#include <stdio.h>
#include <unistd.h>

int PlaySound(const char *name, int module, int flags)
{
	fprintf(stderr, "PlaySound: %s\n", name ? name : "(null)");
	return name != NULL && access(name, R_OK) == 0;
}
