/*
 * Checks that registry values compare as text without regard to case, that two nulls match, and
 * that null does not match 0.
 */
using NorraTia.Services;

namespace NorraTia.Tests;

public class RegistryHelperTests
{
    [Fact]
    public void ValuesMatch_compares_registry_data_as_text_ignoring_case()
    {
        Assert.True(RegistryHelper.ValuesMatch(1, "1"));
        Assert.True(RegistryHelper.ValuesMatch("Deny", "deny"));
        Assert.True(RegistryHelper.ValuesMatch(null, null));
        Assert.False(RegistryHelper.ValuesMatch(null, 0));
        Assert.False(RegistryHelper.ValuesMatch(0, 1));
    }
}
