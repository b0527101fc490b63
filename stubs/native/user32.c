/* Stand-in for Windows' user32.dll: RegisterDeviceNotification and UnregisterDeviceNotification.
 * No devices announce themselves here, so a registration only hands out a handle. Built with gcc
 * as libuser32.so beside the assemblies, where Mono finds it for DllImport("user32.dll").
 */
#include <stdint.h>
#include <stddef.h>

static int registered;

/* A handle for a window or service handle and a filter; NULL (failure) without them. */
void *RegisterDeviceNotification(void *recipient, void *filter, uint32_t flags)
{
  if (recipient == NULL || filter == NULL) return NULL;
  registered++;
  return (void *)(intptr_t)(0x1000 + registered);
}

int UnregisterDeviceNotification(void *handle)
{
  if (handle == NULL || registered == 0) return 0;
  registered--;
  return 1;
}

/* How many registrations are open: what a test looks at. */
int StandInRegisteredNotifications(void)
{
  return registered;
}
