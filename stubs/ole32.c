/* Stand-in for Windows' ole32.dll: keeps the one OLE message filter of the process. */
typedef struct Unknown
{
    struct
    {
        void *QueryInterface;
        unsigned (*AddRef)(struct Unknown *);
    } *vtbl;
} Unknown;

static Unknown *filter;

int CoRegisterMessageFilter(Unknown *newFilter, Unknown **oldFilter)
{
    if (newFilter)
    {
        newFilter->vtbl->AddRef(newFilter);
    }
    /* The reference kept on the old filter passes to the caller. */
    *oldFilter = filter;
    filter = newFilter;
    return 0;
}
