/*
 * Stand-in for Windows' kernel32.dll, for running the terminal under Mono on Linux.
 *
 * Veldelor.RtuTerminal.Comm's PathConversion calls kernel32's GetShortPathName, which only Windows
 * has. This small native library answers it the way Windows forms 8.3 short names, computed from
 * the path: a part that fits 8.3 stays as it is; a longer one becomes its first six characters
 * in upper case, "~1", and at most three extension characters. Like Windows it fails (returns 0)
 * for a path that does not exist. The assembly's mono dllmap (Veldelor.RtuTerminal.Comm.dll.config)
 * points "kernel32.dll" at this library; the build compiles it with gcc. Mono passes the
 * CharSet.Auto / LPTStr strings as UTF-8 here and reads the result back as UTF-8.
 */
#include <string.h>
#include <ctype.h>
#include <sys/stat.h>

/* Characters a DOS name may not hold; the short name gets '_' for them, as Windows does. */
static const char *bad_characters = "+,;=[]";

/* True for a byte that starts a UTF-8 character. */
static int starts_character(unsigned char c)
{
    return (c & 0xC0) != 0x80;
}

/* Number of characters (not bytes) in the UTF-8 text of the given length. */
static int character_count(const char *text, int length)
{
    int i, count = 0;
    for (i = 0; i < length; i++) {
        count += starts_character((unsigned char)text[i]);
    }
    return count;
}

/* True when the part is already a valid 8.3 name: 1-8 name characters, at most one dot and 3 more. */
static int fits_8_3(const char *part, int length)
{
    const char *dot = memchr(part, '.', length);
    int i, name_length = dot ? (int)(dot - part) : length;
    for (i = 0; i < length; i++) {
        if (part[i] == ' ' || strchr(bad_characters, part[i]) != NULL) {
            return 0;
        }
    }
    if (dot != NULL && memchr(dot + 1, '.', length - name_length - 1) != NULL) {
        return 0;
    }
    return name_length >= 1 && character_count(part, name_length) <= 8 &&
           (dot == NULL || character_count(dot + 1, length - name_length - 1) <= 3);
}

/* Appends at most max characters of text to out, upper case, without spaces and dots. */
static int append_short(char *out, const char *text, int length, int max)
{
    int i, written = 0, count = 0;
    for (i = 0; i < length; i++) {
        unsigned char c = (unsigned char)text[i];
        if (c == ' ' || c == '.') {
            continue;
        }
        if (starts_character(c) && ++count > max) {
            break;
        }
        out[written++] = strchr(bad_characters, c) != NULL ? '_' : (char)toupper(c);
    }
    return written;
}

/* Writes the short form of one path part to out and returns its length. */
static int short_part(const char *part, int length, char *out)
{
    const char *dot;
    int written;
    if (fits_8_3(part, length) || strncmp(part, "..", length) == 0) {
        memcpy(out, part, length);
        return length;
    }
    /* The extension follows the last dot, unless that dot starts the name. */
    dot = NULL;
    for (written = length - 1; written > 0; written--) {
        if (part[written] == '.') {
            dot = part + written;
            break;
        }
    }
    written = append_short(out, part, dot ? (int)(dot - part) : length, 6);
    out[written++] = '~';
    out[written++] = '1';
    if (dot != NULL && dot + 1 < part + length) {
        out[written++] = '.';
        written += append_short(out + written, dot + 1, (int)(part + length - dot - 1), 3);
    }
    return written;
}

/*
 * Windows' GetShortPathName: writes the short form of path to shortPath and returns its length;
 * when shortPathLength is too small it returns the size needed, and 0 when the path is missing.
 */
int GetShortPathName(const char *path, char *shortPath, int shortPathLength)
{
    struct stat status;
    char result[4096];
    int length = 0;
    const char *part = path;

    if (path == NULL || stat(path, &status) != 0) {
        return 0;
    }
    while (*part != '\0') {
        const char *end = part + strcspn(part, "/\\");
        if (length + (end - part) * 3 + 8 >= (int)sizeof(result)) {
            return 0;
        }
        length += end > part ? short_part(part, (int)(end - part), result + length) : 0;
        if (*end == '\0') {
            break;
        }
        result[length++] = *end;
        part = end + 1;
    }
    result[length] = '\0';
    if (length + 1 > shortPathLength) {
        return length + 1;
    }
    memcpy(shortPath, result, length + 1);
    return length;
}
