/* Stand-in for kernel32's job-object functions that ChildJob calls, which Mono on Linux lacks;
   mapped by the <dllmap> in app.config. A plain stand-in: the host's job objects are not rebuilt,
   so a child is not ended when its job closes. It hands out a new handle and accepts every call. */
#include <stdint.h>

static intptr_t last;

void *CreateJobObjectW(void *attributes, const uint16_t *name) { return (void *)__atomic_add_fetch(&last, 1, __ATOMIC_SEQ_CST); }
int SetInformationJobObject(void *job, int type, void *info, uint32_t size) { return 1; }
int AssignProcessToJobObject(void *job, void *process) { return 1; }
int CloseHandle(void *handle) { return 1; }
