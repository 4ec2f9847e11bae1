/*
 * Binds IL2CPP runtime exports from the game's native assembly and uses them to find classes,
 * fields and methods by name and to call Unity getters through runtime invoke. Class finds a class
 * across every loaded assembly, Method and Field search it, PropertyMethod caches getters per
 * class, and Invoke plus the typed helpers call and unbox them. ReadCgAnimator chains these steps:
 * it builds the animator's identity and transform path, reads each layer's boxed state struct by
 * relative field offsets, and compares its hashes with the hashes of the declared names. Exports,
 * getters, paths, hashes and two method pointers are cached on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace SiNiSistarDGLab;

/// <summary>Small read-only view of IL2CPP.</summary>
internal sealed class Native
{
    internal Native()
    {
        // Every export below is resolved eagerly through Export, so one missing symbol makes
        // construction fail.
        module = NativeLibrary.Load("GameAssembly.dll");
        newHandle = Export<NewHandle>("il2cpp_gchandle_new");
        freeHandle = Export<FreeHandle>("il2cpp_gchandle_free");
        domain = Export<NoArg>("il2cpp_domain_get");
        assemblies = Export<Assemblies>("il2cpp_domain_get_assemblies");
        image = Export<One>("il2cpp_assembly_get_image");
        lookup = Export<ClassLookup>("il2cpp_class_from_name");
        parent = Export<One>("il2cpp_class_get_parent");
        className = Export<One>("il2cpp_class_get_name");
        getField = Export<Named>("il2cpp_class_get_field_from_name");
        nested = Export<Iterator>("il2cpp_class_get_nested_types");
        methods = Export<Iterator>("il2cpp_class_get_methods");
        methodName = Export<One>("il2cpp_method_get_name");
        paramCount = Export<Count>("il2cpp_method_get_param_count");
        param = Export<Parameter>("il2cpp_method_get_param");
        typeName = Export<One>("il2cpp_type_get_name");
        fieldOffset = Export<GetOffset>("il2cpp_field_get_offset");
        StaticGet = Export<StaticRead>("il2cpp_field_static_get_value");
    }

    /// <summary>
    /// Lazily resolved Animator.GetCurrentAnimatorStateInfo and Animator.StringToHash method
    /// pointers; zero means not looked up yet.
    /// </summary>
    private nint cgStateMethod, cgHashMethod;
    /// <summary>
    /// Transform paths keyed by object address, capped at 2048 entries; ClearCgPaths empties it so
    /// paths are rebuilt.
    /// </summary>
    private readonly Dictionary<long, string> cgPaths = new();
    /// <summary>
    /// Name-to-hash cache, capped at 4096 entries.
    /// </summary>
    private readonly Dictionary<string, int> cgHashes = new();

    internal void ClearCgPaths() => cgPaths.Clear();
    /// <summary>
    /// A null object gives 0; otherwise the named zero-argument getter is found on the object's
    /// class chain and called.
    /// </summary>
    internal nint ObjectProperty(nint obj, string name) => obj == 0 ? 0 : Invoke(obj, PropertyMethod(obj, name));
    internal Dictionary<string, object?> ComponentIdentity(IntPtr obj)
    {
        var key = obj.ToInt64();
        var path = "";
        // A zero object keeps the empty path and is not cached.
        if (obj != 0 && !cgPaths.TryGetValue(key, out path))
        {
            var current = ObjectProperty(obj, "get_transform");
            var names = new List<string>();
            // Climbs from the transform through get_parent, stopping at a null parent, after 40
            // names, or when a transform repeats, so a cycle cannot loop forever.
            for (var seen = new HashSet<long>(); current != 0 && names.Count < 40 && seen.Add(current.ToInt64()); current = ObjectProperty(current, "get_parent"))
                names.Add(ObjectLabel(current));
            // Names are gathered leaf first and reversed so the root comes first, e.g. leaf Arm
            // under Body under Root gives "Root/Body/Arm".
            names.Reverse();
            path = string.Join("/", names);
            if (cgPaths.Count < 2048) cgPaths[key] = path;
        }
        return new Dictionary<string, object?> { ["object"] = obj.ToInt64(), ["type"] = ObjectName(obj), ["path"] = path };
    }
    /// <summary>Calls a method with the given argument pointers through il2cpp_runtime_invoke.</summary>
    private nint InvokeArguments(nint obj, nint method, nint[] arguments)
    {
        // runtime_invoke takes an unmanaged array of argument pointers, so the managed array is
        // copied into a buffer that is freed even if the call throws.
        var list = Marshal.AllocHGlobal(arguments.Length * IntPtr.Size);
        try
        {
            Marshal.Copy(arguments, 0, list, arguments.Length);
            nint exception;
            var result = Export<RuntimeInvoke>("il2cpp_runtime_invoke").Invoke(method, obj, list, out exception);
            if (exception != 0) throw new InvalidOperationException("Read-only CG query threw an IL2CPP exception");
            return result;
        }
        finally { Marshal.FreeHGlobal(list); }
    }
    private nint AnimatorState(nint animator, int layer)
    {
        // Value-type arguments are passed by pointer, so the int layer is written into a 4-byte
        // buffer whose address becomes the argument.
        var layerBuffer = Marshal.AllocHGlobal(4);
        try
        {
            if (cgStateMethod == 0) cgStateMethod = Method(Class("UnityEngine", "Animator"), "GetCurrentAnimatorStateInfo", 1);
            Marshal.WriteInt32(layerBuffer, layer);
            return InvokeArguments(animator, cgStateMethod, new nint[] { layerBuffer });
        }
        finally { Marshal.FreeHGlobal(layerBuffer); }
    }
    private int AnimatorHash(string name)
    {
        if (cgHashes.TryGetValue(name, out var cached)) return cached;
        // The name becomes a managed IL2CPP string; a GC handle keeps it alive during the
        // StringToHash call.
        var text = Export<Utf8String>("il2cpp_string_new").Invoke(name);
        if (cgHashMethod == 0) cgHashMethod = Method(Class("UnityEngine", "Animator"), "StringToHash", 1);
        var textHandle = Hold(text);
        nint result;
        try { result = InvokeArguments(IntPtr.Zero, cgHashMethod, new nint[] { text }); }
        finally { Release(textHandle); }
        // StringToHash returns a boxed int, so a null result leaves no hash to read.
        if (result == 0) throw new InvalidOperationException("Animator hash unavailable");
        // The boxed result is held while it is unboxed and its 4-byte value read.
        var resultHandle = Hold(result);
        int value;
        try { value = Marshal.ReadInt32(Export<One>("il2cpp_object_unbox").Invoke(result)); }
        finally { Release(resultHandle); }
        if (cgHashes.Count < 4096) cgHashes[name] = value;
        return value;
    }
    internal Dictionary<string, object?> ReadCgAnimator(nint animator, string[] names, int? onlyLayer = null)
    {
        // A zero animator returns only availability and an error, without identity fields.
        if (animator == 0) return new() { ["available"] = false, ["error"] = "No declared animator" };
        var result = ComponentIdentity(animator);
        // A null result from the getter counts as inactive.
        var active = BoolProperty(animator, "get_isActiveAndEnabled") == true;
        result["available"] = true;
        result["active"] = active;
        result["controller"] = ObjectLabel(ObjectProperty(animator, "get_runtimeAnimatorController"));
        result["declared_queue"] = names;
        var matched = new List<string>();
        result["matched_names"] = matched;
        // An inactive animator still reports identity, controller and queue, but no state is read.
        if (!active) return result;
        // Layer count is clamped to 0..4, and a null count reads no layers.
        var layerCount = Math.Clamp(IntProperty(animator, "get_layerCount") ?? 0, 0, 4);
        // With onlyLayer the loop starts there and runs once at most; it runs zero times when
        // onlyLayer is not below the clamped count.
        for (var layer = onlyLayer ?? 0; layer < layerCount && (onlyLayer is null || layer == onlyLayer.Value); layer++)
        {
            var state = AnimatorState(animator, layer);
            if (state == 0) continue;
            var stateHandle = Hold(state);
            try
            {
                // The state arrives boxed, so its class pointer is the object's first word; any
                // other type name aborts the read.
                var stateClass = ObjectName(state) == "AnimatorStateInfo" ? Marshal.ReadIntPtr(state) : throw new InvalidOperationException("Unexpected Animator state value type");
                var raw2 = Export<One>("il2cpp_object_unbox").Invoke(state);
                var nameField = Field(stateClass, "m_Name");
                if (raw2 == 0 || nameField == 0) throw new MissingFieldException("AnimatorStateInfo.m_Name");
                // Field offsets include the boxed object header, while raw2 points past it, so
                // offsets are taken relative to m_Name and m_Name is read at offset 0 of the
                // unboxed data.
                var first = FieldOffset(nameField);
                int Read(string field)
                {
                    var item = Field(stateClass, field);
                    if (item == 0) throw new MissingFieldException("AnimatorStateInfo." + field);
                    // Example: m_Name at 16 and m_FullPath at 20 reads m_FullPath 4 bytes into
                    // raw2; relative offsets outside 0..128 stop the read.
                    var at = FieldOffset(item) - first;
                    if (at < 0 || at > 128) throw new InvalidOperationException("Unexpected Animator state layout");
                    return Marshal.ReadInt32(raw2, at);
                }
                // Float fields are read as their raw 32 bits and reinterpreted.
                float ReadFloat(string field) => BitConverter.Int32BitsToSingle(Read(field));
                var shortHash = Read("m_Name");
                var fullHash = Read("m_FullPath");
                var pathHash = Read("m_Path");
                // A zero hash never matches, so a name hashing to 0 is not reported; the name may
                // match the short, full or path hash.
                bool Hash(string n) { var h = AnimatorHash(n); return h != 0 && (h == shortHash || h == fullHash || h == pathHash); }
                var hits = names.Where(Hash).ToArray();
                // Layer 0 always records hashes, time and length, and any later layer with a match
                // overwrites them; non-finite floats are stored as null.
                if (layer == 0 || hits.Length > 0) { result["short_hash"] = shortHash; result["full_hash"] = fullHash; result["layer"] = layer; var time = ReadFloat("m_NormalizedTime"); var duration = ReadFloat("m_Length"); result["normalized_time"] = float.IsFinite(time) ? time : null; result["length"] = float.IsFinite(duration) ? duration : null; }
                matched.AddRange(hits);
            }
            finally { Release(stateHandle); }
        }
        return result;
    }
    /// <summary>
    /// An unpinned GC handle keeps the object alive between runtime calls; zero objects yield
    /// handle 0, which Release ignores.
    /// </summary>
    internal uint Hold(nint obj) => obj == 0 ? 0 : newHandle(obj, false);
    internal void Release(uint handle) { if (handle != 0) freeHandle(handle); }
    private T Export<T>(string name) where T : Delegate
    {
        if (exportCache.TryGetValue(name, out var cached)) return (T)cached;
        // NativeLibrary.GetExport throws if the symbol is absent; successful lookups are cached by
        // export name.
        var result = Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(module, name));
        exportCache[name] = result;
        return result;
    }
    private readonly Dictionary<string, Delegate> exportCache = new();

    internal readonly StaticRead StaticGet;
    private readonly NewHandle newHandle; private readonly FreeHandle freeHandle; private readonly NoArg domain;
    private readonly Assemblies assemblies; private readonly One image, parent, className;
    private readonly ClassLookup lookup; private readonly Named getField;
    private readonly Iterator nested, methods; private readonly One methodName; private readonly Count paramCount;
    private readonly Parameter param; private readonly One typeName; private readonly GetOffset fieldOffset;
    /// <summary>
    /// Getter cache keyed by class address and method name; objectNameGetter caches
    /// UnityEngine.Object.get_name.
    /// </summary>
    private readonly nint module; private readonly Dictionary<string, nint> accessors = new(); private nint objectNameGetter;

    internal string ClassName(nint k) => k == 0 ? "" : Marshal.PtrToStringAnsi(className(k)) ?? "";
    /// <summary>
    /// An object's first word is its class pointer.
    /// </summary>
    internal string ObjectName(nint o) => o == 0 ? "" : ClassName(Marshal.ReadIntPtr(o));
    internal string String(nint value)
    {
        if (value == 0) return "";
        // Strings are cut to at most 180 UTF-16 characters.
        var length = (int)Math.Min(Export<Count>("il2cpp_string_length").Invoke(value), 180u);
        return length == 0 ? "" : Marshal.PtrToStringUni(Export<One>("il2cpp_string_chars").Invoke(value), length) ?? "";
    }
    /// <summary>Invokes a zero-argument method through il2cpp_runtime_invoke.</summary>
    private nint Invoke(nint self, nint method)
    {
        nint exception;
        // Passing 0 as the argument array fits only methods without parameters.
        var result = Export<RuntimeInvoke>("il2cpp_runtime_invoke").Invoke(method, self, 0, out exception);
        if (exception != 0) throw new InvalidOperationException("Read-only property threw an IL2CPP exception");
        return result;
    }
    private nint PropertyMethod(nint obj, string name)
    {
        var value = Marshal.ReadIntPtr(obj);
        // Keyed by the object's class pointer, so objects of one class share a resolved getter.
        var key = value.ToInt64().ToString() + ":" + name;
        if (accessors.TryGetValue(key, out var result)) return result;
        // Walks from the object's class up through parents until a class declares a zero-argument
        // method of that name.
        for (var kind = value; kind != 0; kind = parent(kind))
        {
            try { result = Method(kind, name, 0); break; }
            catch (MissingMethodException) { }
        }
        // Result stays 0 only when no class in the chain had the method.
        if (result == 0) throw new MissingMethodException(ClassName(value), name);
        accessors[key] = result;
        return result;
    }
    internal string ObjectLabel(nint obj)
    {
        if (obj == 0) return "";
        // Any failure, including a throwing getter, yields an empty label.
        try { objectNameGetter = objectNameGetter == 0 ? Method(Class("UnityEngine", "Object"), "get_name", 0) : objectNameGetter; return String(Invoke(obj, objectNameGetter)); }
        catch { return ""; }
    }
    internal int? IntProperty(nint obj, string name)
    {
        if (obj == 0) return null;
        var boxed = Invoke(obj, PropertyMethod(obj, name));
        // A null boxed result gives null; otherwise the first 4 bytes of the unboxed value are
        // read as int.
        return boxed == 0 ? null : Marshal.ReadInt32(Export<One>("il2cpp_object_unbox").Invoke(boxed));
    }
    internal bool? BoolProperty(nint obj, string name)
    {
        if (obj == 0) return null;
        var boxed = Invoke(obj, PropertyMethod(obj, name));
        // Reads one byte of the unboxed value; any nonzero byte is true.
        return boxed == 0 ? null : Marshal.ReadByte(Export<One>("il2cpp_object_unbox").Invoke(boxed)) != 0;
    }
    internal double? DoubleProperty(nint obj, string name)
    {
        if (obj == 0) return null; var boxed = Invoke(obj, PropertyMethod(obj, name));
        if (boxed == 0) return null;
        var value = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(Export<One>("il2cpp_object_unbox").Invoke(boxed)));
        // Only finite values in 0..864000 are returned; anything else becomes null.
        return double.IsFinite(value) && value >= 0 && value <= 864_000 ? value : null;
    }
    internal bool IsA(nint o, IntPtr expected)
    {
        // Walks the object's class and its parents, comparing each class pointer with expected; a
        // zero object is never a match.
        var k = o == 0 ? (nint)0 : Marshal.ReadIntPtr(o);
        while (k != 0) { if (k == expected) return true; k = parent(k); }
        return false;
    }
    internal nint Class(string ns, string name)
    {
        var list = assemblies(domain(), out var n);
        // Assemblies are searched in the domain's order and the first image declaring the class
        // wins.
        for (var i = 0; i < (int)n; i++)
        {
            var k = lookup(image(Marshal.ReadIntPtr(list, i * IntPtr.Size)), ns, name);
            if (k != 0) return k;
        }
        throw new TypeLoadException(ns + "." + name);
    }
    internal nint Nested(nint klass, string name)
    {
        nint iterator = 0, value;
        while ((value = nested(klass, ref iterator)) != 0) if (ClassName(value) == name) return value;
        throw new TypeLoadException(name);
    }
    internal nint Field(nint klass, string name)
    {
        // Searches the class and then each parent; 0 means no class in the chain has the field.
        while (klass != 0) { var f = getField(klass, name); if (f != 0) return f; klass = parent(klass); }
        return 0;
    }
    internal int FieldOffset(nint f) => (int)fieldOffset(f);
    internal nint Method(nint klass, string name, uint count, string? firstType = null)
    {
        nint iterator = 0, value;
        while ((value = methods(klass, ref iterator)) != 0)
        {
            // The first method with the given name and parameter count is taken, so overloads with
            // equal counts need firstType.
            if (Marshal.PtrToStringAnsi(methodName(value)) != name || paramCount(value) != count) continue;
            // firstType matches as a suffix of the first parameter's type name, e.g. "Int32"
            // matches "System.Int32".
            if (firstType is not null && !(Marshal.PtrToStringAnsi(typeName(param(value, 0))) ?? "").EndsWith(firstType)) continue;
            return value;
        }
        throw new MissingMethodException(ClassName(klass), name);
    }
    /// <summary>
    /// Cdecl delegates matching the runtime's C exports; out and ref parameters receive values
    /// written by native code.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint Assemblies(nint domain, out nuint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint ClassLookup(nint image, [MarshalAs(UnmanagedType.LPStr)] string ns, [MarshalAs(UnmanagedType.LPStr)] string name);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint Count(nint a);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void FreeHandle(uint handle);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint GetOffset(nint field);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint Iterator(nint a, ref nint iterator);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint Named(nint a, [MarshalAs(UnmanagedType.LPStr)] string name);
    /// <summary>
    /// The pinned flag is marshaled as a single byte.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint NewHandle(nint obj, [MarshalAs(UnmanagedType.I1)] bool pinned);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint NoArg();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint One(nint a);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint Parameter(nint method, uint index);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint RuntimeInvoke(nint method, nint self, nint args, out nint exception);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint Utf8String([MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void StaticRead(nint field, out nint value);
}
