/* Stand-in for Windows' service control manager entry point SetServiceStatus (advapi32.dll),
 * built as libadvapi32.so so that Mono loads it for the Watchdog service. It records the state
 * the service reports by printing it to standard output. */
#include <stdio.h>

typedef struct {
    int dwServiceType;
    int dwCurrentState;
    int dwControlsAccepted;
    int dwWin32ExitCode;
    int dwServiceSpecificExitCode;
    int dwCheckPoint;
    int dwWaitHint;
} SERVICE_STATUS;

static const char *state_names[] = {
    "", "SERVICE_STOPPED", "SERVICE_START_PENDING", "SERVICE_STOP_PENDING", "SERVICE_RUNNING",
    "SERVICE_CONTINUE_PENDING", "SERVICE_PAUSE_PENDING", "SERVICE_PAUSED"
};

int SetServiceStatus(void *handle, SERVICE_STATUS *status)
{
    int state = status->dwCurrentState;
    if (state < 1 || state > 7) {
        printf("SetServiceStatus: unknown state %d\n", state);
        fflush(stdout);
        return 0;
    }
    printf("SetServiceStatus: %s (wait hint %d ms)\n", state_names[state], status->dwWaitHint);
    fflush(stdout);
    return 1;
}
