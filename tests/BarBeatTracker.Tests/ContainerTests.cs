/*
 * Exercises native string, vector, tree and strstreambuf helpers through Module1 by reading and
 * writing raw bytes at fixed offsets in stack or native buffers. A string is 24 bytes: chars
 * inline or a heap pointer at 0, the length at 16 and the capacity at 20. A vector is three 4-byte
 * pointers: begin, end and capacity end. S, C and R build and read strings. Desc and Push build
 * descriptors and append elements. Back proves that a block was freed by checking whether the
 * allocator hands it out again, and the static constructor prepares it before any test relies on
 * it.
 */
using Xunit;
using System;

public unsafe class ContainerTests
{
    // A std.basic_string at s holding v; fresh first makes s an empty string.
    static byte* S(byte* s, string v, bool fresh = true)
    {
        // Copies v into a stack buffer one byte per char, so chars above 255 are truncated, with
        // one extra byte for the terminating zero.
        sbyte* p = stackalloc sbyte[v.Length + 1];
        for (int i = 0; i < v.Length; i++) p[i] = (sbyte)v[i];
        // TidyString(…, false, 0) turns s into an empty string without freeing anything. With
        // fresh set to false, s must already be a valid string, and AssignCString then works from
        // its current state.
        if (fresh) Module1.TidyString((std.basic_string*)s, false, 0);
        // AssignCString copies up to the terminating zero and sets the length at s + 16.
        Module1.AssignCString((std.basic_string*)s, p);
        return s;
    }

    /// <summary>
    /// A capacity below 16 means the chars sit inline in the first 16 bytes. Otherwise the first 4
    /// bytes hold a pointer to heap chars. For example, capacity 15 gives s itself.
    /// </summary>
    static sbyte* C(byte* s) => *(uint*)(s + 20) < 16 ? (sbyte*)s : *(sbyte**)s;

    /// <summary>
    /// Reads exactly the length stored at s + 16, so no terminator is needed for the comparison.
    /// </summary>
    static string R(byte* s) => new string(C(s), 0, *(int*)(s + 16));

    // A descriptor: empty strings but the name, one value name in the vector at vec.
    static void Desc(byte* d, int vec, string name)
    {
        // Empties the four 24-byte strings at offsets 0, 24, 48 and 72, then puts the name in the
        // one at 24. The value-name vector gets one 24-byte string, and its end and capacity both
        // point just past it, so size and capacity are 1.
        for (int i = 0; i < 96; i += 24) Module1.TidyString((std.basic_string*)(d + i), false, 0);
        S(d + 24, name);
        byte* v = (byte*)Module1.Allocate(1, 24, true);
        S(v, name + " and its value name");
        *(byte**)(d + vec) = v;
        *(byte**)(d + vec + 4) = *(byte**)(d + vec + 8) = v + 24;
    }

    static void Push(int size, byte* v, byte* e)
    {
        // The element size selects the push: 60 is a Feature, 148 an OutputDescriptor, and any
        // other size, 128 here, a ParameterDescriptor.
        if (size == 60) Module1.PushBackFeature((std.ct*)v, (_VampPlugin.Vamp.Plugin.Feature*)e);
        else if (size == 148) Module1.PushBackOutputDescriptor((std.co*)v, (_VampPlugin.Vamp.Plugin.OutputDescriptor*)e);
        else Module1.PushBackParameterDescriptor((std.af*)v, (_VampPlugin.Vamp.PluginBase.ParameterDescriptor*)e);
    }

    [Fact]
    public void FeatureAndDescriptorLists()
    {
        // Feature layout used below: a byte at 0, eight bytes at 4 compared as one long, a float
        // vector at 24, 28 and 32, and a label string at 36 whose capacity is at 56.
        byte* f = stackalloc byte[60], fl = stackalloc byte[12];
        f[0] = 1; *(int*)(f + 4) = 7; *(int*)(f + 8) = 500;
        // Two floats; end and capacity both sit at vals + 2, so the vector is exactly full.
        float* vals = (float*)Module1.Allocate(2, 4, true);
        vals[0] = 1.5f; vals[1] = -2f;
        *(float**)(f + 24) = vals;
        *(float**)(f + 28) = *(float**)(f + 32) = vals + 2;
        // The label is longer than 15 chars, so it lives on the heap, and the copy at 64 must get
        // its own heap block.
        S(f + 36, "a label over 15 chars");
        // Reserves room for three features before the two pushes.
        Module1.GrowFeatureList((std.ct*)fl, 3);
        Push(60, fl, f);
        Push(60, fl, f);
        // Both iterator types come from the same Begin/End calls and must give begin and begin +
        // 120, which is two 60-byte features.
        std.fs b, e; std.fr b2, e2;
        Module1.FeatureListBegin((std.ct*)fl, &b); Module1.FeatureListEnd((std.ct*)fl, &e);
        Module1.FeatureListBegin((std.ct*)fl, &b2); Module1.FeatureListEnd((std.ct*)fl, &e2);
        Assert.Equal(new[] { *(int*)fl, *(int*)fl + 120 }, new[] { *(int*)&b, *(int*)&e });
        Assert.True(*(int*)&b2 == *(int*)&b && *(int*)&e2 == *(int*)&e);
        // g is the second pushed copy; its fields are checked against the source f.
        byte* g = *(byte**)fl + 60;
        Assert.Equal(*(long*)(f + 4), *(long*)(g + 4));
        float* gv = *(float**)(g + 24);
        // The value vector is copied into a new block with the same two floats; its end lies 8
        // bytes, two floats, past its begin.
        Assert.True(gv != vals);
        Assert.Equal(new[] { vals[0], vals[1] }, new[] { gv[0], gv[1] });
        Assert.Equal(8, *(int*)(g + 28) - (int)gv);
        Assert.Equal(R(f + 36), R(g + 36));
        Assert.True(C(g + 36) != C(f + 36));
        byte* gl = (byte*)C(g + 36);
        // gs is the label's capacity plus one for the terminator, the size of its heap block, so
        // Back can look for that block once it is freed.
        uint gs = *(uint*)(g + 56) + 1;
        // TidyFeatureList destroys each element and frees the storage. Back then finds the copied
        // label's block again, and all three vector pointers are zero.
        Module1.TidyFeatureList((std.ct*)fl);
        Assert.True(Back(gl, gs));
        Assert.Equal(0, *(int*)fl | *(int*)(fl + 4) | *(int*)(fl + 8));
        // f still owns its own value vector and label, so it is destroyed separately.
        Module1.DestroyFeature((_VampPlugin.Vamp.Plugin.Feature*)f, 0);

        // Output and parameter descriptors: size, value names, sampleRate / defaultValue.
        foreach (var (size, vec, num) in new[] { (148, 104, 140), (128, 116, 104) })
        {
            // Each tuple gives the element size, the offset of the value-name vector and the
            // offset of the float field. l receives the push, and m receives l by move.
            byte* d = stackalloc byte[size], l = stackalloc byte[12], m = stackalloc byte[12];
            Desc(d, vec, "Descriptor " + size);
            *(float*)(d + num) = size / 8f;
            Push(size, l, d);
            byte* first = *(byte**)l;
            // The move hands l's storage to m without copying, so m's begin equals first and l is
            // left all zero.
            if (size == 148) Module1.MoveOutputList((std.co*)m, (std.co*)l);
            else Module1.MoveParameterList((std.af*)m, (std.af*)l);
            Assert.Equal(0, *(int*)l | *(int*)(l + 4) | *(int*)(l + 8));
            Assert.True(*(byte**)m == first);
            // One element: end minus begin equals the element size.
            Assert.Equal(size, *(int*)(m + 4) - (int)first);
            Assert.Equal(R(d + 24), R(first + 24));
            Assert.Equal(size / 8f, *(float*)(first + num));
            byte* names = *(byte**)(first + vec);
            // The pushed copy has its own value-name vector holding the same string.
            Assert.True(names != *(byte**)(d + vec));
            Assert.Equal(R(*(byte**)(d + vec)), R(names));
            if (size == 148) Module1.DestroyOutputList((std.co*)m);
            else Module1.DestroyParameterList((std.af*)m);
            // Destroying the list frees the copy's one-string value-name block, 24 bytes.
            Assert.True(Back(names, 24));
            Assert.Equal(0, *(int*)m | *(int*)(m + 4) | *(int*)(m + 8));
            // The source descriptor keeps its own strings and names and is destroyed on its own.
            if (size == 148) Module1.DestroyOutputDescriptor((_VampPlugin.Vamp.Plugin.OutputDescriptor*)d);
            else Module1.DestroyParameterDescriptor((_VampPlugin.Vamp.PluginBase.ParameterDescriptor*)d);
        }
    }

    // A full vector pushes its own element 0 (capacity 1), then 1 (capacity 2), which growing frees.
    [Theory, InlineData(60), InlineData(148), InlineData(128)]
    public void PushBackOwnElementWhileGrowing(int size)
    {
        // For a Feature, only the label at 36 needs emptying, and the byte at 0 and int at 4 give
        // values to compare. For descriptors, the four strings are emptied and the first gets "own
        // element" with fresh set to false, because it was just tidied.
        byte* e = stackalloc byte[size], v = stackalloc byte[12];
        if (size == 60)
        {
            Module1.TidyString((std.basic_string*)(e + 36), false, 0);
            e[0] = 1; *(int*)(e + 4) = 123456;
        }
        else
        {
            for (int i = 0; i < 96; i += 24) Module1.TidyString((std.basic_string*)(e + i), false, 0);
            S(e, "own element", false);
        }
        Push(size, v, e);
        // Pushes a pointer to element 0 of v while capacity 1 is full. The push must read the
        // element before growth frees the old block.
        Push(size, v, *(byte**)v);
        byte* b = *(byte**)v;
        // Both elements start with e's first eight bytes. For descriptors those are inline chars,
        // since "own element" is under 16 chars.
        Assert.Equal(*(long*)e, *(long*)b);
        Assert.Equal(*(long*)e, *(long*)(b + size));
        // Changes element 1's second byte, so the third copy can be told apart from element 0.
        b[size + 1] = 9;
        // Capacity 2 is full, so this push grows the vector and frees the block that holds the
        // argument.
        Push(size, v, b + size);
        b = *(byte**)v;
        // Three elements, and the last equals the marked element 1.
        Assert.Equal(3 * size, *(int*)(v + 4) - (int)b);
        Assert.Equal(*(long*)(b + size), *(long*)(b + 2 * size));
        // Frees every element and the storage.
        if (size == 60) Module1.TidyFeatureList((std.ct*)v);
        else if (size == 148) Module1.TidyOutputList((std.co*)v);
        else Module1.TidyParameterList((std.af*)v);
    }

    [Fact]
    public void Strings()
    {
        byte* s = stackalloc byte[24], t = stackalloc byte[24], charBuffer = stackalloc byte[4];
        // "hello world" has 11 chars and stays inline.
        S(s, "hello world");
        Assert.Equal("hello world", R(s));
        // Assigns from a pointer into s's own chars, "world" at index 6. The source overlaps the
        // destination and must survive the copy.
        Module1.AssignCString((std.basic_string*)s, C(s) + 6);
        Assert.Equal("world", R(s));
        string big = "a string that no longer fits inline";
        // s already holds "world", so the assignment must grow from inline storage to the heap.
        S(s, big, false);
        Assert.Equal(big, R(s));
        // Capacity covers the length and the chars have left the inline area, followed by a zero
        // at 141.
        Assert.True(*(uint*)(s + 20) >= big.Length && C(s) != (sbyte*)s);
        Assert.Equal(0, C(s)[big.Length]);
        S(t, big);
        uint k = (uint)big.Length;
        // Equal chars and equal lengths give 0. Then big[3], 't', becomes 'T', which is the
        // smaller byte (0x54 < 0x74). So s compared with t gives 1, and swapping the arguments
        // gives -1.
        Assert.Equal(0, Module1.CompareChars(C(s), k, C(t), k));
        C(t)[3] = (sbyte)'T';
        Assert.Equal(1, Module1.CompareChars(C(s), k, C(t), k));
        Assert.Equal(-1, Module1.CompareChars(C(t), k, C(s), k));
        // TidyString with true frees the heap chars of both strings.
        Module1.TidyString((std.basic_string*)s, true, 0);
        Module1.TidyString((std.basic_string*)t, true, 0);
        // A 48-byte block is stored as the char_buffer's first field. Back afterwards shows that
        // FreeCharBuffer released it.
        void* buf = Module1.NewArray(48);
        *(void**)charBuffer = buf;
        Module1.FreeCharBuffer((msclr.interop.details.char_buffer*)charBuffer);
        Assert.True(Back((byte*)buf, 48));
    }

    [Theory, InlineData("short"), InlineData("a string too long for the inline buffer")]
    public void MoveStringLeavesSourceEmpty(string text)
    {
        // A 5-char text stays inline, so b's chars sit in b itself. The long one's heap pointer is
        // taken over unchanged. Either way, a becomes an empty inline string: length 0, capacity
        // 15, first char zero.
        byte* a = stackalloc byte[24], b = stackalloc byte[24];
        S(a, text);
        sbyte* chars = C(a);
        Module1.MoveString((std.basic_string*)b, (std.basic_string*)a);
        Assert.Equal(text, R(b));
        Assert.True(C(b) == (text.Length < 16 ? (sbyte*)b : chars));
        Assert.Equal(0, *(int*)(a + 16));
        Assert.Equal(15, *(int*)(a + 20));
        Assert.Equal(0, a[0]);
        Module1.TidyString((std.basic_string*)b, true, 0);
    }

    [Theory, InlineData("ab", "abc"), InlineData("abc", "ab"), InlineData("\u00e9", "z"), InlineData("a\u007f", "a\u0080")]
    public void CompareCharsPrefixAndHighBytes(string l, string r)
    {
        byte* a = stackalloc byte[8], b = stackalloc byte[8];
        for (int i = 0; i < l.Length; i++) a[i] = (byte)l[i];
        for (int i = 0; i < r.Length; i++) b[i] = (byte)r[i];
        // CompareOrdinal returns a difference, so only its sign is compared. Chars here are below
        // 256, so the expected order is unsigned byte order: 0xE9 > 'z' and 0x80 > 0x7F even
        // though both are negative as sbyte. A prefix orders before the longer string.
        Assert.Equal(Math.Sign(string.CompareOrdinal(l, r)), Module1.CompareChars((sbyte*)a, (uint)l.Length, (sbyte*)b, (uint)r.Length));
    }

    static byte* Node(byte* head, byte* parent, int key)
    {
        // Builds a 32-byte tree node: left at 0 and right at 8 point at head, parent at 4, two
        // zero bytes at 12 and 13 (the head has 1 there), an int key at 16, and a one-Feature
        // vector at 20.
        byte* n = (byte*)Module1.Allocate(1, 32, true), f = stackalloc byte[60];
        *(byte**)n = *(byte**)(n + 8) = head;
        *(byte**)(n + 4) = parent;
        n[12] = n[13] = 0;
        *(int*)(n + 16) = key;
        *(int*)(n + 20) = *(int*)(n + 24) = *(int*)(n + 28) = 0;
        // Only the feature's label is made a valid empty string before it is copied into the
        // node's vector.
        Module1.TidyString((std.basic_string*)(f + 36), false, 0);
        Push(60, n + 20, f);
        return n;
    }

    // Whether block p is free: the C library hands a small freed block out again among the next
    // blocks of its size (small sizes only: larger ones may merge with their neighbours). Compiling allocates, so what runs after a free is compiled first.
    static ContainerTests()
    {
        byte* ios = stackalloc byte[8];
        // Calls DestroyIosBase on an 8-byte stack object once, and Back(null, 8) once with its
        // result ignored.
        Module1.DestroyIosBase((std.al*)ios);
        Back(null, 8);
    }

    static bool Back(byte* p, uint size)
    {
        // Keeps the sixteen pointers on the stack, so the bookkeeping itself takes nothing from
        // the native heap.
        uint* got = stackalloc uint[16];
        bool found = false;
        // Takes sixteen blocks of the given size and notes whether any of them is p. Pointers are
        // compared as 32-bit values.
        for (int i = 0; i < 16; i++) found |= (got[i] = (uint)Module1.NewArray(size)) == (uint)p;
        // Frees every block again, so Back leaves the heap's free blocks as it found them.
        for (int i = 0; i < 16; i++) Module1.DeleteArray((void*)got[i]);
        return found;
    }

    [Fact]
    public void FeatureSetMap()
    {
        // A tree here is 8 bytes: a head node pointer at 0 and a size at 4. Two ConstructTree
        // overloads fill m and w.
        byte* m = stackalloc byte[8], w = stackalloc byte[8];
        Module1.ConstructTree((std.cy*)m, null);
        Module1.ConstructTree((std.cy*)w, null, null);
        byte* h = *(byte**)m, h2 = *(byte**)w;
        foreach (nint x in new[] { (nint)h, (nint)h2 })
        {
            // An empty head links left, parent and right to itself, and bytes 12 and 13 are both
            // 1.
            Assert.Equal(new[] { x, x, x }, new[] { *(nint*)x, *(nint*)(x + 4), *(nint*)(x + 8) });
            Assert.Equal(1, ((byte*)x)[12]);
            Assert.Equal(1, ((byte*)x)[13]);
        }
        Assert.Equal(0, *(int*)(m + 4) | *(int*)(w + 4));
        std.cw it;
        Module1.TreeHeadIterator((std.cp*)m, &it);
        Assert.True(*(byte**)&it == h);
        // Hand-builds a three-node tree with root key 2 and children 1 and 3. The head's left
        // points to the leftmost node, its parent to the root and its right to the rightmost node,
        // and the size becomes 3.
        byte* r = Node(h, h, 2), l = Node(h, r, 1), t = Node(h, r, 3);
        *(byte**)r = l; *(byte**)(r + 8) = t;
        *(byte**)h = l; *(byte**)(h + 4) = r; *(byte**)(h + 8) = t;
        *(int*)(m + 4) = 3;
        // SwapTree exchanges the head pointers and the sizes.
        Module1.SwapTree((std.cp*)m, (std.cp*)w, default);
        Assert.True(*(byte**)m == h2 && *(byte**)w == h);
        Assert.Equal(0, *(int*)(m + 4));
        Assert.Equal(3, *(int*)(w + 4));
        // tl is node t's feature storage, looked for after the erase.
        byte* tl = *(byte**)(t + 20);
        // Erasing from the root frees all three 32-byte nodes and each node's 60-byte feature
        // block.
        Module1.EraseSubtree((std.cp*)w, (std.dc*)r);
        Assert.True(Back(l, 32) && Back(r, 32) && Back(t, 32) && Back(tl, 60));
        byte* n = Node(h, h, 4), nl = *(byte**)(n + 20);
        // FreeTreeNode frees one node together with its value vector.
        Module1.FreeTreeNode((std.cp*)w, (std.dc*)n);
        Assert.True(Back(n, 32) && Back(nl, 60));
        // Only the heads remain, and both 32-byte head blocks come back.
        Module1.FreeTreeHead((std.cy*)m);
        Module1.FreeTreeHead((std.cy*)w);
        Assert.True(Back(h, 32) && Back(h2, 32));
    }

    static void Area(byte* sb, byte* g, byte* gn, byte* ge, byte* p, byte* pn, byte* pe)
    {
        // Offsets used below: get begin, next and end at 0, 4 and 8 after the vtable, and put
        // begin, next and end at 12, 16 and 20.
        Module1.SetGetArea((std.ak*)sb, (sbyte*)g, (sbyte*)gn, (sbyte*)ge);
        Module1.SetPutArea((std.ak*)sb, (sbyte*)p, (sbyte*)pn, (sbyte*)pe);
    }

    [Fact]
    public void Strstream()
    {
        // ss is a 120-byte strstream with its buffer at 24. The pointer at ss + 116 leads back to
        // sb, and os holds ss + 112, through which Ends reaches the buffer.
        byte* ss = stackalloc byte[120], os = stackalloc byte[4], buf = stackalloc byte[8];
        byte* sb = ss + 24;
        var x = (std.strstreambuf*)sb;
        *(byte**)(ss + 116) = sb;
        *(byte**)os = ss + 112;
        buf[0] = (byte)'A'; buf[1] = 1;
        // buf[1] is 1 so the zero written by Ends can be seen. The put area is buf to buf + 8 with
        // next at buf + 1.
        Area(sb, buf, buf, buf + 1, buf, buf + 1, buf + 8);
        Module1.Ends((std.aj*)os);
        Assert.Equal(0, buf[1]);
        Assert.True(*(byte**)(sb + 16) == buf + 2);
        // Underflow returns the char at get next without advancing it.
        Assert.Equal('A', Module1.Underflow(x));
        Assert.True(*(byte**)(sb + 4) == buf);
        // With get next and end at buf + 2 and nothing written past it, Underflow returns -1.
        Module1.SetGetArea((std.ak*)sb, (sbyte*)buf, (sbyte*)buf + 2, (sbyte*)buf + 2);
        Assert.Equal(-1, Module1.Underflow(x));
        // Putting back -1 steps get next back one char and returns 0.
        Assert.Equal(0, Module1.PutBackFail(x, -1));
        Assert.True(*(byte**)(sb + 4) == buf + 1);
        // Freezing sets flag 8 at sb + 68, saves put end at sb + 60 and lowers put end to put
        // begin. A second freeze keeps the saved buf + 8.
        Module1.Freeze(x, true);
        Module1.Freeze(x, true);
        Assert.Equal(8, *(int*)(sb + 68));
        Assert.True(*(byte**)(sb + 60) == buf + 8 && *(byte**)(sb + 20) == buf);
        // Frozen, Ends cannot write: the int at ss + 112 becomes 4 and put next stays at buf + 2.
        Module1.Ends((std.aj*)os);
        Assert.Equal(4, *(int*)(ss + 112));
        Assert.True(*(byte**)(sb + 16) == buf + 2);
        // Unfreezing clears the flags and restores put end from the saved pointer.
        Module1.Freeze(x, false);
        Assert.Equal(0, *(int*)(sb + 68));
        Assert.True(*(byte**)(sb + 20) == buf + 8);
    }

    [Fact]
    public void StrstreamPutBackOnConstantBuffer()
    {
        byte* sb = stackalloc byte[72], buf = stackalloc byte[2];
        var x = (std.strstreambuf*)sb;
        buf[0] = (byte)'a'; buf[1] = 0xE9;
        *(int*)(sb + 68) = 2;
        Module1.SetGetArea((std.ak*)sb, (sbyte*)buf, (sbyte*)buf + 2, (sbyte*)buf + 2);
        // 'x' differs from buf[1] = 0xE9, so put-back fails with -1 and get next stays at buf + 2.
        // A matching 0xE9, compared as an unsigned byte, succeeds and returns 0xE9.
        Assert.Equal(-1, Module1.PutBackFail(x, 'x'));
        Assert.True(*(byte**)(sb + 4) == buf + 2);
        Assert.Equal(0xE9, Module1.PutBackFail(x, 0xE9));
        Assert.True(*(byte**)(sb + 4) == buf + 1);
        *(int*)(sb + 68) = 0;
        // With the flags cleared, a differing char is written into buf[0]. At buf no room is left,
        // so the next put-back gives -1.
        Assert.Equal('x', Module1.PutBackFail(x, 'x'));
        Assert.Equal((byte)'x', buf[0]);
        Assert.Equal(-1, Module1.PutBackFail(x, 'x'));
        Assert.True(*(byte**)(sb + 4) == buf);
    }

    [Fact]
    public void StrstreamUnderflowReadsLaterWrites()
    {
        byte* sb = stackalloc byte[72], buf = stackalloc byte[8];
        var x = (std.strstreambuf*)sb;
        buf[0] = (byte)'x'; buf[1] = (byte)'y'; buf[2] = (byte)'z';
        // Reading is exhausted at buf + 1 while writes reach buf + 3. Underflow extends get end
        // and the mark at sb + 64 to buf + 3 and returns 'y'.
        Area(sb, buf, buf + 1, buf + 1, buf, buf + 3, buf + 8);
        Assert.Equal('y', Module1.Underflow(x));
        Assert.True(*(byte**)(sb + 4) == buf + 1 && *(byte**)(sb + 8) == buf + 3 && *(byte**)(sb + 64) == buf + 3);
        // Put pointer moved back below the get pointer: the mark still reaches what was written.
        Area(sb, buf, buf + 2, buf + 2, buf, buf + 1, buf + 8);
        Assert.Equal('z', Module1.Underflow(x));
        Assert.True(*(byte**)(sb + 8) == buf + 3 && *(byte**)(sb + 64) == buf + 3);
    }

    [Theory, InlineData(false), InlineData(true)]
    public void StrstreamDestroyFreesOnlyUnfrozenBuffer(bool frozen)
    {
        byte* ss = stackalloc byte[120];
        // A 48-byte native block is both the get area and the put area, three chars are written,
        // flags are 1 | 4, and the mark is at buf + 3.
        byte* sb = ss + 24, buf = (byte*)Module1.NewArray(48);
        Area(sb, buf, buf, buf, buf, buf + 3, buf + 48);
        *(int*)(sb + 68) = 1 | 4;
        *(byte**)(sb + 64) = buf + 3;
        *(byte**)(ss + 116) = sb;
        if (frozen) Module1.Freeze((std.strstreambuf*)sb, true);
        // Unfrozen, the block is freed. In both cases the flags end as exactly 4, and the mark and
        // the pointer at ss + 116 are zeroed.
        Module1.DestroyStrstreamBase((std.strstream*)ss);
        Assert.Equal(!frozen, Back(buf, 48));
        Assert.Equal(4, *(int*)(sb + 68));
        Assert.Equal(0, *(int*)(sb + 64));
        Assert.Equal(0, *(int*)(ss + 116));
        // A frozen buffer is left allocated, so it is released here.
        if (frozen) Module1.DeleteArray(buf);
    }

    // From 4096 bytes on: 32-byte aligned, the raw block start 4 to 35 bytes below, stored at -4.
    [Theory, InlineData(3u, 8u), InlineData(1023u, 4u), InlineData(2u, 2048u)]
    public void Memory(uint count, uint size)
    {
        // Sizes are 24, 4092 and 4096 bytes. Only 4096 reaches the aligned path, so for the other
        // two the combined check at 343 must be false.
        uint n = count * size;
        byte* p = (byte*)Module1.Allocate(count, size, true);
        byte* raw = *(byte**)(p - 4);
        Assert.Equal(n >= 4096, (uint)p % 32 == 0 && raw + 4 <= p && p <= raw + 35);
        for (uint i = 0; i < n; i++) p[i] = (byte)i;
        Module1.Deallocate(p, count, size);
        // Back is checked only for the small block, 24 bytes, per the note on Back.
        Assert.True(n > 1000 || Back(p, n));
    }
}
