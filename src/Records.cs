// The program's records, used through pointers by the helpers in Module1.cs.
internal struct Chromatogram_Peak_Group { }

internal struct Chromatogram_Peak_Group_Compound_Align { }

internal struct peak_adduct_annotation_point { }

internal struct adduct_configure_node { }

internal struct Data_Point { }

internal partial class Module1
{
    /// <summary>
    /// Copies the whole record from _Src into the storage at _Ptr by struct assignment; neither
    /// pointer is checked, so both must point at valid records.
    /// </summary>
    internal static unsafe void CopyConstructAlignGroup(Chromatogram_Peak_Group_Compound_Align* _Ptr, Chromatogram_Peak_Group_Compound_Align* _Src)
    {
        *_Ptr = *_Src;
    }

    /// <summary>
    /// The same copy, for adduct_configure_node.
    /// </summary>
    internal static unsafe void CopyConstructAdductConfigure(adduct_configure_node* _Ptr, adduct_configure_node* _Src)
    {
        *_Ptr = *_Src;
    }
}
