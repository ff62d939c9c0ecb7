/*
 * Stand-in for DispatchQueue.dll, the native library that queues the usage report and sends
 * it to the collection server. Built into libDispatchQueue.so, which Mono loads for
 * DllImport("DispatchQueue.dll"). The queue is the file DispatchQueue.dat in the working
 * directory; delivering appends "sender<TAB>report" lines to DispatchQueue.sent there, in
 * place of the server. One queue a process: the queue object is not used.
 * Strings arrive as 16-bit UTF-16 units and are written as UTF-8.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define QUEUE_FILE "DispatchQueue.dat"
#define SENT_FILE "DispatchQueue.sent"

static char **held;
static size_t heldCount;

static char *to_utf8(const uint16_t *text)
{
    size_t length = 0, at = 0;
    while (text[length])
        length++;
    char *out = malloc(length * 3 + 1);
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) {
            out[at++] = (char)c;
        } else if (c < 0x800) {
            out[at++] = (char)(0xC0 | c >> 6);
            out[at++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[at++] = (char)(0xE0 | c >> 12);
            out[at++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[at++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[at++] = (char)(0xF0 | c >> 18);
            out[at++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[at++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[at++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[at] = '\0';
    return out;
}

/* Marshalled as a 4-byte BOOL: nonzero when the queue file can be opened for appending. */
int InitializeDispatchQueue(void *obj)
{
    FILE *queue = fopen(QUEUE_FILE, "a");
    (void)obj;
    if (!queue)
        return 0;
    fclose(queue);
    return 1;
}

void PushToDispatchQueue(void *obj, const uint16_t *pingData)
{
    (void)obj;
    held = realloc(held, (heldCount + 1) * sizeof *held);
    held[heldCount++] = to_utf8(pingData);
}

void SaveDispatchQueue(void *obj)
{
    FILE *queue = fopen(QUEUE_FILE, "a");
    (void)obj;
    for (size_t i = 0; i < heldCount; i++) {
        if (queue)
            fprintf(queue, "%s\n", held[i]);
        free(held[i]);
    }
    heldCount = 0;
    if (queue)
        fclose(queue);
}

void DispatchQueueData(const uint16_t *sender)
{
    FILE *queue = fopen(QUEUE_FILE, "r");
    if (!queue)
        return;
    FILE *sent = fopen(SENT_FILE, "a");
    char *name = to_utf8(sender);
    char *line = NULL;
    size_t size = 0;
    ssize_t read;
    while (sent && (read = getline(&line, &size, queue)) > 0) {
        if (line[read - 1] == '\n')
            line[read - 1] = '\0';
        fprintf(sent, "%s\t%s\n", name, line);
    }
    free(line);
    free(name);
    if (sent)
        fclose(sent);
    fclose(queue);
}

void ClearDispatchQueue(void *obj)
{
    FILE *queue = fopen(QUEUE_FILE, "w");
    (void)obj;
    if (queue)
        fclose(queue);
}
