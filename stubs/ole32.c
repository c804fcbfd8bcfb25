/*
 * Stand-in for Windows' COM runtime (ole32.dll) on machines that lack it: just
 * CoRegisterMessageFilter, which TbxForm calls. It keeps the thread's message filter: it takes a
 * reference on the new one, hands the one registered before back through oldFilter (the caller
 * then owns that reference) and returns S_OK. The build compiles it into libole32.so.
 */
#include <stddef.h>

typedef struct Unknown Unknown;
typedef struct
{
    long (*QueryInterface)(Unknown *self, const void *iid, void **object);
    unsigned long (*AddRef)(Unknown *self);
    unsigned long (*Release)(Unknown *self);
} UnknownVtbl;
struct Unknown
{
    const UnknownVtbl *vtbl;
};

static __thread Unknown *registered;

int CoRegisterMessageFilter(Unknown *newFilter, Unknown **oldFilter)
{
    if (newFilter != NULL)
        newFilter->vtbl->AddRef(newFilter);
    if (oldFilter != NULL)
        *oldFilter = registered;
    else if (registered != NULL)
        registered->vtbl->Release(registered);
    registered = newFilter;
    return 0;
}
