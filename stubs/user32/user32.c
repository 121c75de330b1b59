/* Stands in for Windows' input device (user32 SendInput) on Linux: prints each INPUT record it is
   handed, one line each, and reports them all as injected. Build: gcc -shared -fPIC -o libuser32.so user32.c */
#include <stdint.h>
#include <stdio.h>

typedef struct { int32_t dx, dy; uint32_t data, flags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mouse; KEYBDINPUT key; } u; } INPUT;

unsigned int SendInput(unsigned int count, const INPUT *inputs, int size)
{
    for (unsigned int i = 0; i < count; i++) {
        if (inputs[i].type == 0)
            printf("SendInput mouse dx=%d dy=%d data=%d flags=0x%04x\n", inputs[i].u.mouse.dx, inputs[i].u.mouse.dy,
                   (int32_t)inputs[i].u.mouse.data, inputs[i].u.mouse.flags);
        else
            printf("SendInput key vk=0x%02x scan=0x%04x flags=0x%04x\n", inputs[i].u.key.vk, inputs[i].u.key.scan, inputs[i].u.key.flags);
    }
    fflush(stdout);
    return size == (int)sizeof(INPUT) ? count : 0;
}
