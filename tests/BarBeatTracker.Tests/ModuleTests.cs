using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class ModuleTests
{
    [Fact]
    public void ModuleStartsInA32BitProcess()
    {
        Assert.Equal(4, IntPtr.Size);
        Assert.True(Module1.GetInitializedFlag());
    }
}
