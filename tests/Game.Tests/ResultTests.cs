using System;
using EvraVo.ResultProcessing;
using Xunit;

// The tests share the engine stand-in's one world (scenes, objects, frame loop): run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ResultTests
{
    [Fact]
    public void ErrorResultRefusesUnwrapAndGivesTheFallback()
    {
        var err = Result<int, string>.Err("no");
        Assert.True(err.IsErr(out var error));
        Assert.Equal("no", error);
        Assert.Equal(7, err.UnwrapOr(7));
        Assert.Throws<InvalidOperationException>(() => err.Unwrap());
        Assert.Equal(3, Result<int, string>.Ok(3).Unwrap());
    }
}
