/* Stand-in for Windows' kernel32.dll: WritePrivateProfileString, writing INI files as Windows
 * does (a new file, a new section at the end, a key replaced in place or removed by a null value,
 * other lines kept). Built with gcc as libkernel32.so beside the assemblies, where Mono finds it
 * for DllImport("kernel32").
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *trim(char *s)
{
  char *e;
  while (isspace((unsigned char)*s)) s++;
  e = s + strlen(s);
  while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
  return s;
}

/* Sets key=val in [section] of file, or removes the key when val is null; section and key names
 * compare without case. */
int WritePrivateProfileString(const char *section, const char *key, const char *val, const char *file)
{
  char **lines = NULL, buf[4096], copy[4096], *t, *mark;
  int n = 0, i, in_section = 0, done = 0;
  FILE *f;
  if (section == NULL || key == NULL) return 0;
  if ((f = fopen(file, "r")) != NULL)
  {
    while (fgets(buf, sizeof buf, f))
    {
      buf[strcspn(buf, "\r\n")] = 0;
      lines = realloc(lines, (n + 1) * sizeof *lines);
      lines[n++] = strdup(buf);
    }
    fclose(f);
  }
  else if (val == NULL) return 1;   /* no file: no key to remove */
  if ((f = fopen(file, "w")) == NULL) return 0;
  for (i = 0; i < n; i++)
  {
    strncpy(copy, lines[i], sizeof copy - 1);
    copy[sizeof copy - 1] = 0;
    t = trim(copy);
    if (t[0] == '[' && (mark = strchr(t, ']')) != NULL)
    {
      /* the key was not in its section: it goes at the section's end */
      if (in_section && !done && val != NULL) { fprintf(f, "%s=%s\n", key, val); done = 1; }
      *mark = 0;
      in_section = strcasecmp(trim(t + 1), section) == 0;
    }
    else if (in_section && !done && (mark = strchr(t, '=')) != NULL)
    {
      *mark = 0;
      if (strcasecmp(trim(t), key) == 0)
      {
        if (val != NULL) fprintf(f, "%s=%s\n", trim(t), val);   /* the key keeps its spelling */
        done = 1;
        continue;
      }
    }
    fprintf(f, "%s\n", lines[i]);
    free(lines[i]);
  }
  if (!done && val != NULL)
  {
    if (!in_section) fprintf(f, "[%s]\n", section);
    fprintf(f, "%s=%s\n", key, val);
  }
  fclose(f);
  free(lines);
  return 1;
}
