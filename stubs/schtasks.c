/* Stand-in for schtasks.exe, the command line of the Windows Task Scheduler, so that the bridge's
   background task works under Wine, whose own schtasks.exe neither keeps nor runs tasks. No scheduler:
   the file C:\stubs\tasks\<task name> holds the task's command line and, after /Run, on a second line
   the ID of the process that it started. Takes /Create [/F] /TN name ... /TR command, and /Query, /Run,
   /End and /Delete [/F] with /TN name; the other options are ignored. An unknown task exits 1. */
#include <windows.h>
#include <stdio.h>
#include <string.h>

static int Save(const char *path, const char *command, DWORD process)
{
    FILE *file = fopen(path, "w");
    if (!file) return 1;
    fprintf(file, process ? "%s\n%lu\n" : "%s\n", command, process);
    fclose(file);
    return 0;
}

int main(int argc, char **argv)
{
    const char *verb = argc > 1 ? argv[1] : "", *name = NULL, *command = NULL;
    char path[MAX_PATH], line[4096] = "";
    unsigned long process = 0;
    BOOL force = FALSE, known;
    FILE *file;
    for (int i = 2; i < argc; i++)
        if (!_stricmp(argv[i], "/F")) force = TRUE;
        else if (!_stricmp(argv[i], "/TN") && i + 1 < argc) name = argv[++i];
        else if (!_stricmp(argv[i], "/TR") && i + 1 < argc) command = argv[++i];
    if (!name)
    {
        fputs("FOUT: geef de taak op met /TN.\n", stderr);
        return 1;
    }
    snprintf(path, sizeof path, "C:\\stubs\\tasks\\%s", name);
    if ((known = (file = fopen(path, "r")) != NULL))
    {
        if (fgets(line, sizeof line, file) && fscanf(file, "%lu", &process) != 1) process = 0;
        line[strcspn(line, "\r\n")] = 0;
        fclose(file);
    }
    if (!_stricmp(verb, "/Create"))
    {
        if (!command || (known && !force)) return 1;
        CreateDirectoryA("C:\\stubs", NULL);
        CreateDirectoryA("C:\\stubs\\tasks", NULL);
        return Save(path, command, 0);
    }
    if (!known)
    {
        fprintf(stderr, "FOUT: de taak \"%s\" bestaat niet.\n", name);
        return 1;
    }
    if (!_stricmp(verb, "/Query"))
    {
        printf("%s\n", line);
        return 0;
    }
    if (!_stricmp(verb, "/Delete")) return !DeleteFileA(path);
    if (!_stricmp(verb, "/Run"))
    {
        STARTUPINFOA startup = { sizeof startup };
        PROCESS_INFORMATION started;
        if (!CreateProcessA(NULL, line, NULL, NULL, FALSE, DETACHED_PROCESS, NULL, NULL, &startup, &started)) return 1;
        CloseHandle(started.hThread);
        CloseHandle(started.hProcess);
        return Save(path, line, started.dwProcessId);
    }
    if (!_stricmp(verb, "/End"))
    {
        HANDLE running = process ? OpenProcess(PROCESS_TERMINATE, FALSE, process) : NULL;
        if (running)
        {
            TerminateProcess(running, 1);
            CloseHandle(running);
        }
        return Save(path, line, 0);
    }
    return 1;
}
