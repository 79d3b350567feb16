using System;
using System.Runtime.InteropServices;
using LANTALOR.Common;
using LANTALOR.Common.Native;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.StandIn;
using Xunit;

// J33 and J34: the library parts of 003_LANTALORCommon, called as a caller would.
[Collection("Engine")]
public class LibraryPartsTests
{
    struct CountingStep { }

    struct TopLevelStep { }

    struct Sample
    {
        public int A;
        public float B;
    }

    [Fact]
    public void InsertedPlayerLoopStepRunsEachFrameAndAReinsertMovesIt()
    {
        Engine.Boot(typeof(LibraryPartsTests).Assembly, null);
        int before = 0, after = 0, beside = 0;
        PlayerLoopHelper.InsertPlayerLoopSystem<CountingStep, PlayerLoop.Update.ScriptRunBehaviourUpdate>(() => before++, before: true);
        // A step anchored on a top-level phase stands beside it in the top-level list.
        PlayerLoopHelper.InsertPlayerLoopSystem<TopLevelStep, PlayerLoop.PreUpdate>(() => beside++);
        Engine.Step(3);
        Assert.Equal(3, before);
        Assert.Equal(3, beside);

        // The same step type inserted again replaces the earlier copy instead of adding a second one.
        PlayerLoopHelper.InsertPlayerLoopSystem<CountingStep, PlayerLoop.Update.ScriptRunBehaviourUpdate>(() => after++);
        Engine.Step(2);
        Assert.Equal(3, before);
        Assert.Equal(2, after);
    }

    [Fact]
    public void NativeStructsWritesTheBufferOfThisFramesParity()
    {
        Engine.Boot(typeof(LibraryPartsTests).Assembly, null);
        Engine.Step(1);
        var structs = new NativeStructs<Sample>();
        var first = new Sample { A = 7, B = 1.5f };
        structs.SetData(ref first);
        nint firstPointer = structs.GetPointer();
        Assert.Equal(7, Marshal.PtrToStructure<Sample>(firstPointer).A);

        Engine.Step(1);
        var second = new Sample { A = 9, B = 2.5f };
        structs.SetData(ref second);
        Assert.NotEqual(firstPointer, structs.GetPointer());
        Assert.Equal(9, Marshal.PtrToStructure<Sample>(structs.GetPointer()).A);
        Assert.Equal(7, Marshal.PtrToStructure<Sample>(firstPointer).A);

        // Dispose frees both buffers, so neither parity hands out a pointer any more.
        structs.Dispose();
        Assert.Equal(0, structs.GetPointer());
        Engine.Step(1);
        Assert.Equal(0, structs.GetPointer());
    }
}
