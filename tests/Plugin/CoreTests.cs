/*
 * Covers CoreRuntime's module lifecycle with a module that records its calls in a shared list. It
 * also covers JaltanixCourseRules.Destination, a pure function that picks a course target from a
 * position, a velocity, the current destination and candidate points.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using TORTENEX.DLC.JALTANIX.Core;
using Xunit;

public class CoreTests
{
    /// <summary>
    /// Appends "start id" or "dispose id" to the shared trail. A failing module records its start
    /// before throwing, so the trail shows the order of the runtime's calls.
    /// </summary>
    sealed class Module : ICoreModule
    {
        readonly List<string> trail; readonly bool fail;
        public Module(string id, List<string> trail, bool fail = false) { Id = id; this.trail = trail; this.fail = fail; }
        public string Id { get; }
        public void Start(CoreLog log) { trail.Add("start " + Id); if (fail) throw new InvalidOperationException(); }
        public void Dispose() => trail.Add("dispose " + Id);
    }

    [Fact]
    public void OptionalModulesStartOnceAFailingOneIsDisposedAtOnceAndTheRestAreDisposedInReverse()
    {
        var trail = new List<string>();
        var runtime = new CoreRuntime(new CoreLog(new ManualLogSource("tests.core")));
        // Before Start the runtime throws and the module's Start is never called; the expected
        // trail opens with the second "a".
        Assert.Throws<InvalidOperationException>(() => runtime.StartOptional(new Module("a", trail)));
        runtime.Start();
        Assert.True(runtime.StartOptional(new Module("a", trail)));
        // A second module with an id already started is refused without being started.
        Assert.False(runtime.StartOptional(new Module("a", trail)));
        // A module that throws from Start is refused and disposed at once, ahead of the modules
        // started earlier.
        Assert.False(runtime.StartOptional(new Module("broken", trail, true)));
        Assert.True(runtime.StartOptional(new Module("b", trail)));
        runtime.Dispose();
        // The second Dispose adds nothing to the trail.
        runtime.Dispose();
        Assert.Equal(new[] { "start a", "start broken", "dispose broken", "start b", "dispose b", "dispose a" }, trail);
    }

    [Fact]
    public void ACourseKeepsItsDestinationWhenSlowAndOtherwiseTakesTheBestPointAhead()
    {
        float[] xs = { -100f, 100f, 500f, 300f }, zs = { 0f, 300f, 0f, 50f };
        Assert.Equal(7, JaltanixCourseRules.Destination(0f, 0f, .5f, 0f, 7, xs, zs));
        // Behind and too far sideways are skipped; ahead plus twice the sideways offset is the score.
        Assert.Equal(3, JaltanixCourseRules.Destination(0f, 0f, 5f, 0f, 7, xs, zs));
        // Lowest score wins. Point 3 scores 300 + 2×50 = 400 and beats point 2's 500 + 0 = 500;
        // without point 3, point 2 is chosen.
        Assert.Equal(2, JaltanixCourseRules.Destination(0f, 0f, 5f, 0f, 7, new[] { -100f, 100f, 500f }, new[] { 0f, 300f, 0f }));
        // Heading toward −x, the only point lies behind, so the current destination 7 is kept.
        Assert.Equal(7, JaltanixCourseRules.Destination(0f, 0f, -5f, 0f, 7, new[] { 500f }, new[] { 0f }));
    }
}
