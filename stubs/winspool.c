/* Stand-in for the Windows spooler's winspool.drv: OpenPrinter, GetPrinter (level 6) and ClosePrinter,
   the only calls Spooler makes, answered from the CUPS queue of the same name through libcups. */
#include <cups/cups.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static cups_dest_t *find(const char *name) { return cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL); }

/* The name arrives as UTF-16; a queue name outside ASCII matches no CUPS queue. */
int OpenPrinter(const uint16_t *name, void **handle, void *defaults) {
  char queue[128]; size_t n = 0;
  (void)defaults;
  if (!name) return 0;
  for (; name[n] && n < sizeof queue - 1; n++) { if (name[n] > 127) return 0; queue[n] = (char)name[n]; }
  queue[n] = 0;
  cups_dest_t *dest = find(queue);
  if (!dest) return 0;
  cupsFreeDests(1, dest);
  *handle = strdup(queue);
  return 1;
}

/* Level 6 is one 32-bit status word: paused 0x1, paper out 0x10, offline 0x80. */
int GetPrinter(void *handle, uint32_t level, void *buffer, uint32_t bytes, uint32_t *needed) {
  *needed = 4;
  if (level != 6 || bytes < 4) return 0;
  cups_dest_t *dest = find(handle);
  if (!dest) return 0;
  const char *state = cupsGetOption("printer-state", dest->num_options, dest->options);
  const char *reasons = cupsGetOption("printer-state-reasons", dest->num_options, dest->options);
  uint32_t status = 0;
  if (state && atoi(state) == IPP_PSTATE_STOPPED) status |= 0x1;
  if (reasons && strstr(reasons, "offline")) status |= 0x80;
  if (reasons && strstr(reasons, "media-empty")) status |= 0x10;
  memcpy(buffer, &status, 4);
  cupsFreeDests(1, dest);
  return 1;
}

int ClosePrinter(void *handle) { free(handle); return 1; }
