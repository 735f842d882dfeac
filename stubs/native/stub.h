/* Shared by the stand-ins of the maker's native libraries. */
#ifndef CALVAVO_STUB_H
#define CALVAVO_STUB_H

#include <stdint.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

#endif
