/* Stand-in for KERNEL32's EncodePointer/DecodePointer, which Mono lacks: a pointer is encoded by
   XOR with a per-process cookie, so only DecodePointer gives it back. */
#include <stdint.h>

static uintptr_t cookie(void)
{
	static uintptr_t value;
	if (value == 0)
		value = ((uintptr_t)&value * 2654435761u) | 1;
	return value;
}

void *EncodePointer(void *pointer) { return (void *)((uintptr_t)pointer ^ cookie()); }

void *DecodePointer(void *pointer) { return (void *)((uintptr_t)pointer ^ cookie()); }
