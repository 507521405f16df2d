// Stand-in for the parts of the C++ standard library that src/Module1.cs names: the allocators that
// its element construction helpers take (stateless, never read) and the locale facet registry that
// its facet tidy walks.
namespace std
{
    internal struct AlignGroupAllocator { }
    internal struct AdductConfigAllocator { }
    internal struct DoubleAllocator { }
    internal struct FloatAllocator { }
    internal struct DoubleAllocatorAlt { }
    internal struct FloatAllocatorAlt { }

    /// <summary>
    /// One node of the facet registry list. The first field is the link to the next node.
    /// </summary>
    internal unsafe struct _Fac_node
    {
        internal _Fac_node* _Next;
        internal void* _Facptr;
    }

    internal struct _Fac_tidy_reg_t { }

    namespace dy
    {
        internal struct PointerBox { }
    }
}
