/* Stand-in for the Windows API that ShopManagerAi calls (user32.dll, dwmapi.dll, kernel32.dll),
   for Mono on Linux. Built with gcc into libuser32.so and laid beside the exe under the three
   names that Mono probes. The window and DWM functions are a plain stand-in: there is no
   compositor or DPI setting here. The job functions do the real work with a cgroup (v1 pids
   controller) per job, which holds a process and every process that it starts. */
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/prctl.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

#define CGROUP_ROOT "/sys/fs/cgroup/pids"

typedef struct { int is_job; int pid; int kill_on_close; char path[128]; } handle_t;

/* This process is the subreaper of what its jobs start, and Mono reaps only the processes that it
   started itself. A thread reaps the rest: the processes seen in a job that were not assigned to it
   (those are Mono's own), once they have ended, so that Mono sees them exit. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static handle_t *jobs[16];
static int assigned[256], members[1024], assigned_count, member_count;

static int listed(const int *list, int count, int pid) {
  for (int i = 0; i < count; i++) if (list[i] == pid) return 1;
  return 0;
}
static void *reaper(void *unused) {
  for (;; usleep(100000)) {
    pthread_mutex_lock(&lock);
    int kept = 0;
    for (int i = 0; i < member_count; i++) if (waitpid(members[i], NULL, WNOHANG) == 0) members[kept++] = members[i];
    member_count = kept;
    /* An assigned process is forgotten once Mono has reaped it, so the list never fills. */
    kept = 0;
    for (int i = 0; i < assigned_count; i++) if (kill(assigned[i], 0) == 0) assigned[kept++] = assigned[i];
    assigned_count = kept;
    for (int j = 0; j < 16; j++) {
      if (!jobs[j]) continue;
      char path[160]; snprintf(path, sizeof path, "%s/cgroup.procs", jobs[j]->path);
      FILE *procs = fopen(path, "r"); int pid;
      while (procs && fscanf(procs, "%d", &pid) == 1)
        if (member_count < 1024 && !listed(assigned, assigned_count, pid) && !listed(members, member_count, pid)) members[member_count++] = pid;
      if (procs) fclose(procs);
    }
    pthread_mutex_unlock(&lock);
  }
  return NULL;
}

/* One id per name in 0xC000-0xFFFF, the same in every process: an FNV-1a hash of the name. */
uint32_t RegisterWindowMessageW(const uint16_t *name) {
  uint32_t hash = 2166136261u;
  for (; *name; name++) hash = (hash ^ *name) * 16777619u;
  return 0xC000 + hash % 0x4000;
}
int SetProcessDPIAware(void) { return 1; }
int PostMessage(void *window, uint32_t message, void *wparam, void *lparam) { return 1; }
int IsZoomed(void *window) { return 0; }
uint32_t GetDpiForWindow(void *window) { return 96; }
int SetForegroundWindow(void *window) { return 1; }
int DwmSetWindowAttribute(void *window, int attribute, void *value, int size) { return 0; }
int DwmExtendFrameIntoClientArea(void *window, void *margins) { return 0; }

void *CreateJobObjectW(void *attributes, const uint16_t *name) {
  static int count;
  handle_t *job = calloc(1, sizeof *job);
  job->is_job = 1;
  snprintf(job->path, sizeof job->path, CGROUP_ROOT "/ShopManagerAi-%d-%d", (int)getpid(), ++count);
  if (mkdir(job->path, 0755) != 0) { free(job); return NULL; }
  /* A process whose parent has exited comes back to this process rather than to init, which
     never reaps it here, so an ended engine is seen to exit. */
  prctl(PR_SET_CHILD_SUBREAPER, 1);
  static pthread_t thread;
  pthread_mutex_lock(&lock);
  if (!thread) pthread_create(&thread, NULL, reaper, NULL);
  for (int j = 0; j < 16; j++) if (!jobs[j]) { jobs[j] = job; break; }
  pthread_mutex_unlock(&lock);
  return job;
}
/* Class 9 is JOBOBJECT_EXTENDED_LIMIT_INFORMATION; its LimitFlags lie at byte 16. */
int SetInformationJobObject(handle_t *job, int kind, void *info, uint32_t size) {
  if (kind == 9 && size >= 20) job->kill_on_close = (((uint32_t *)info)[4] & 0x2000) != 0;
  return 1;
}
void *OpenProcess(uint32_t access, int inherit, int pid) {
  if (kill(pid, 0) != 0) return NULL;
  handle_t *process = calloc(1, sizeof *process);
  process->pid = pid;
  return process;
}
int AssignProcessToJobObject(handle_t *job, handle_t *process) {
  char path[160]; snprintf(path, sizeof path, "%s/cgroup.procs", job->path);
  FILE *procs = fopen(path, "w");
  if (!procs) return 0;
  pthread_mutex_lock(&lock);
  if (assigned_count < 256) assigned[assigned_count++] = process->pid;
  pthread_mutex_unlock(&lock);
  int ok = fprintf(procs, "%d\n", process->pid) > 0;
  return fclose(procs) == 0 && ok;
}
/* Kills what the cgroup holds until it is empty, so a process forked meanwhile ends too. */
int TerminateJobObject(handle_t *job, uint32_t code) {
  char path[160]; snprintf(path, sizeof path, "%s/cgroup.procs", job->path);
  for (int round = 0; round < 500; round++) {
    FILE *procs = fopen(path, "r");
    if (!procs) return 0;
    int pid, found = 0;
    while (fscanf(procs, "%d", &pid) == 1) { kill(pid, SIGKILL); found = 1; }
    fclose(procs);
    if (!found) return 1;
    usleep(10000);
  }
  return 0;
}
int CloseHandle(handle_t *handle) {
  if (handle->is_job) {
    if (handle->kill_on_close) TerminateJobObject(handle, 1);
    pthread_mutex_lock(&lock);
    for (int j = 0; j < 16; j++) if (jobs[j] == handle) jobs[j] = NULL;
    pthread_mutex_unlock(&lock);
    rmdir(handle->path);
  }
  free(handle);
  return 1;
}
