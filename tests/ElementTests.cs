/*
 * Checks Module1's element helpers: float and double widening, narrowing and assignment, record
 * copies, pointer and byte swaps, the UTF-16 string marshaler, and marshal_context cleanup. Every
 * helper call here passes null as the allocator argument and still has to succeed. Null targets
 * and sources are tried to fix which side the helpers tolerate.
 */
using System;
using System.Collections.Generic;
using msclr.interop;
using Xunit;

public unsafe class ElementTests
{
    /// <summary>
    /// Appends its number to the shared list when disposed, so the test can read the order in which
    /// marshal_context disposed its entries.
    /// </summary>
    private sealed class Recorder : IDisposable
    {
        private readonly List<int> order;
        private readonly int number;

        internal Recorder(List<int> order, int number) { this.order = order; this.number = number; }

        public void Dispose() { order.Add(number); }
    }

    [Fact]
    public void ConstructionWidensNarrowsCopiesAndLetsACopysExceptionThrough()
    {
        float tenth = 0.1f;
        double widened = 0, assigned = 0, alt = 0;
        Module1.ConstructDoubleFromFloat(null, &widened, &tenth);
        Module1.ConstructDoubleFromFloatAlt(null, &alt, &tenth);
        Module1.AssignDoubleFromFloat(null, &assigned, &tenth);
        // 0.1f is stored as 0.100000001490116119384765625, and widening to double keeps that value
        // exactly, so all three helpers must give it, not 0.1.
        Assert.Equal(0.100000001490116, widened, 15);
        Assert.Equal(widened, alt);
        Assert.Equal(widened, assigned);

        // 1e39 is above float's largest finite value, about 3.4e38, so each narrowing helper must
        // give positive infinity rather than throw.
        double huge = 1e39;
        float narrowed = 0, narrowedAlt = 0, narrowedAssigned = 0;
        Module1.ConstructFloatFromDouble(null, &narrowed, &huge);
        Module1.ConstructFloatFromDoubleAlt(null, &narrowedAlt, &huge);
        Module1.AssignFloatFromDouble(null, &narrowedAssigned, &huge);
        Assert.Equal(new[] { float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity }, new[] { narrowed, narrowedAlt, narrowedAssigned });
        // A null target must be skipped: the test fails if either call throws.
        Module1.ConstructDoubleFromFloat(null, null, &tenth);
        Module1.ConstructFloatFromDouble(null, null, &huge);

        // The records are empty structs of one byte each, so a byte serves as their storage and
        // each copy must move the 7.
        byte source = 7, alignGroup = 0, adductConfigure = 0;
        Module1.CopyAlignGroup(null, (Chromatogram_Peak_Group_Compound_Align*)&alignGroup, (Chromatogram_Peak_Group_Compound_Align*)&source);
        Module1.CopyAdductConfigure(null, (adduct_configure_node*)&adductConfigure, (adduct_configure_node*)&source);
        Assert.Equal(7, alignGroup);
        Assert.Equal(7, adductConfigure);
        // A null target is skipped without error, but a null source is dereferenced and raises
        // NullReferenceException.
        Module1.CopyAlignGroup(null, null, (Chromatogram_Peak_Group_Compound_Align*)&source);
        Chromatogram_Peak_Group_Compound_Align* target = (Chromatogram_Peak_Group_Compound_Align*)&alignGroup;
        Assert.Throws<NullReferenceException>(() => Module1.CopyAlignGroup(null, target, null));
    }

    [Fact]
    public void SwapsExchangeTheirValues()
    {
        sbyte a = 1, b = 2;
        sbyte* left = &a, right = &b;
        // The first swap exchanges only the pointers and leaves a at 1; the second swaps them
        // back; only SwapSbyteValues moves the bytes themselves.
        Module1.SwapStringPointers(&left, &right);
        Assert.True(left == &b && right == &a && a == 1);
        Module1.SwapStringPointerValues(&left, &right);
        Assert.True(left == &a && right == &b);
        Module1.SwapSbyteValues(&a, &b);
        Assert.Equal(new sbyte[] { 2, 1 }, new[] { a, b });
    }

    [Fact]
    public void StringsMarshalToNativeUtf16AndTheContextDisposesInOrder()
    {
        char* native;
        // The é checks that the native copy is UTF-16 rather than a narrow encoding; the repeated
        // Dispose must not throw.
        var marshaler = new UnicodeStringMarshaler(&native, "Peak \u00e9");
        Assert.Equal("Peak \u00e9", new string(native));
        marshaler.Dispose();
        marshaler.Dispose();
        char* none = native;
        // A null string must write a null pointer into the target, overwriting the old value
        // copied into none.
        new UnicodeStringMarshaler(&none, null).Dispose();
        Assert.True(none == null);

        var order = new List<int>();
        var context = new marshal_context();
        // The string in the middle is not IDisposable and must be skipped; disposal follows
        // insertion order, 1 then 2, and a second Dispose adds nothing.
        context._clean_up_list.AddLast(new Recorder(order, 1));
        context._clean_up_list.AddLast("not disposable");
        context._clean_up_list.AddLast(new Recorder(order, 2));
        context.Dispose();
        context.Dispose();
        Assert.Equal(new[] { 1, 2 }, order);
    }
}
