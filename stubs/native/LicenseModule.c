/* Stand-in for the maker's licence module, which asks the licence server about an API key.
   The licence server can't be had: this module refuses every key, grants no feature and no quota. */
#include "stub.h"

EXPORT int32_t CheckLicense(const char *apiKey)
{
    (void)apiKey;
    return 0;
}

EXPORT const char *GetLastLicenseError(void)
{
    return "The licence server refused the request";
}

EXPORT const char *GetLicenseStatus(void)
{
    return "Not licensed";
}

EXPORT const char *GetLicenseFeatures(void)
{
    return "[]";
}

EXPORT const char *GetLicenseQuotas(void)
{
    return "{}";
}
