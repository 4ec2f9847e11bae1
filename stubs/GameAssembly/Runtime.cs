// Stand-in for the game's IL2CPP runtime, the C# side of the stand-in GameAssembly.dll: classes,
// fields, methods with code cells, objects, arrays, strings, boxed values and GC handles in native
// memory, laid out as ../shared/standin.md 2.2 and 2.3 say. The game itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace GameStandIn;

public sealed class Klass
{
    internal readonly nint Ptr = Runtime.Alloc(8);
    internal string Namespace = "", Name = "";
    internal Klass? Parent;
    internal readonly List<Field> Fields = new();
    internal readonly List<Method> Methods = new();
    internal readonly List<Klass> Nested = new();
    internal int Size => 16 + 8 * Chain().Sum(k => k.Fields.Count(f => !f.Static));
    internal IEnumerable<Klass> Chain() { for (var k = this; k != null; k = k.Parent) yield return k; }
}

public sealed class Field
{
    internal readonly nint Ptr = Runtime.Alloc(8);
    internal string Name = "";
    internal int Offset;
    internal bool Static;
    internal nint StaticValue;
}

/// <summary>A MethodInfo: its first field is the address of its code cell, which lies right behind it.</summary>
public sealed class Method
{
    internal readonly nint Ptr = Runtime.Alloc(16);
    /// <summary>Renaming hides the method from lookups by its old name.</summary>
    public string Name = "";
    internal string[] Parameters = Array.Empty<string>();
    internal Func<nint, nint[], nint> Body = (_, _) => 0;
    public nint Cell => Ptr + 8;
}

public static unsafe class Runtime
{
    static readonly Dictionary<nint, Klass> classes = new();
    static readonly Dictionary<nint, Field> fields = new();
    static readonly Dictionary<nint, Method> methods = new();
    static readonly Dictionary<string, nint> interned = new();
    static readonly Dictionary<uint, nint> handles = new();
    static readonly nint domain = Alloc(8), image = Alloc(8), assemblies = Alloc(8);
    static uint lastHandle;
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate nint Export(nint a, nint b, nint c, nint d);
    static Export[]? exports;

    internal static nint Alloc(int size) { var p = Marshal.AllocHGlobal(size); Marshal.Copy(new byte[size], 0, p, size); return p; }
    internal static nint Intern(string text)
    {
        if (!interned.TryGetValue(text, out var p)) interned[text] = p = Marshal.StringToHGlobalAnsi(text);
        return p;
    }
    static string Ansi(nint p) => Marshal.PtrToStringAnsi(p) ?? "";

    /// <summary>
    /// Loads GameAssembly.dll from the program's folder and fills its forwarding table, in the order
    /// of GameAssembly.c; afterwards NativeLibrary.Load("GameAssembly.dll") finds it by its soname.
    /// </summary>
    internal static void Load()
    {
        Marshal.WriteIntPtr(assemblies, image);
        exports = new Export[]
        {
            (obj, _, _, _) => { handles[++lastHandle] = obj; return (nint)lastHandle; },
            (handle, _, _, _) => { handles.Remove((uint)handle); return 0; },
            (_, _, _, _) => domain,
            (_, size, _, _) => { Marshal.WriteIntPtr(size, 1); return assemblies; },
            (_, _, _, _) => image,
            (_, ns, name, _) => classes.Values.FirstOrDefault(k => k.Namespace == Ansi(ns) && k.Name == Ansi(name) && !classes.Values.Any(o => o.Nested.Contains(k)))?.Ptr ?? 0,
            (k, _, _, _) => classes[k].Parent?.Ptr ?? 0,
            (k, _, _, _) => Intern(classes[k].Name),
            (k, name, _, _) => classes[k].Fields.FirstOrDefault(f => f.Name == Ansi(name))?.Ptr ?? 0,
            (k, iterator, _, _) => Next(classes[k].Nested.Select(n => n.Ptr).ToList(), iterator),
            (k, iterator, _, _) => Next(classes[k].Methods.Select(m => m.Ptr).ToList(), iterator),
            (m, _, _, _) => Intern(methods[m].Name),
            (m, _, _, _) => methods[m].Parameters.Length,
            (m, index, _, _) => Intern(methods[m].Parameters[(int)index]),
            (type, _, _, _) => type,
            (f, _, _, _) => fields[f].Offset,
            (f, value, _, _) => { Marshal.WriteIntPtr(value, fields[f].StaticValue); return 0; },
            Invoke,
            (text, _, _, _) => String(Marshal.PtrToStringUTF8(text) ?? ""),
            (s, _, _, _) => Marshal.ReadInt32(s, 16),
            (s, _, _, _) => s + 20,
            (obj, _, _, _) => obj + 16,
        };
        var library = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "GameAssembly.dll"));
        var table = NativeLibrary.GetExport(library, "standin_exports");
        for (var i = 0; i < exports.Length; i++) Marshal.WriteIntPtr(table, i * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(exports[i]));
    }
    static nint Next(List<nint> items, nint iterator)
    {
        var index = (int)Marshal.ReadIntPtr(iterator);
        if (index >= items.Count) return 0;
        Marshal.WriteIntPtr(iterator, index + 1);
        return items[index];
    }

    /// <summary>
    /// il2cpp_runtime_invoke: value-type arguments come by address, references as themselves; a
    /// throwing body sets the exception slot and gives 0.
    /// </summary>
    static nint Invoke(nint m, nint self, nint args, nint exception)
    {
        var method = methods[m];
        var values = method.Parameters.Select((type, i) =>
        {
            var arg = Marshal.ReadIntPtr(args, i * IntPtr.Size);
            return type switch { "System.Boolean" => Marshal.ReadByte(arg), "System.Int32" => Marshal.ReadInt32(arg), _ => arg };
        }).ToArray();
        try { Marshal.WriteIntPtr(exception, 0); return method.Body(self, values); }
        catch (Exception) { Marshal.WriteIntPtr(exception, New(Class("System.Exception"))); return 0; }
    }

    internal static Klass Define(string fullName, string? parent, IEnumerable<string> fieldNames, IEnumerable<string> methodSignatures)
    {
        var dot = fullName.LastIndexOf('.');
        var k = new Klass { Namespace = dot < 0 ? "" : fullName[..dot], Name = fullName[(dot + 1)..], Parent = parent == null ? null : Class(parent) };
        classes[k.Ptr] = k;
        var offset = k.Size;
        foreach (var name in fieldNames)
        {
            var f = new Field { Name = name.TrimStart('*'), Static = name.StartsWith('*'), Offset = name.StartsWith('*') ? 0 : offset };
            if (!f.Static) offset += 8;
            k.Fields.Add(f); fields[f.Ptr] = f;
        }
        foreach (var signature in methodSignatures)
        {
            var open = signature.IndexOf('(');
            var m = new Method { Name = signature[..open], Parameters = signature[(open + 1)..^1].Split(',', StringSplitOptions.RemoveEmptyEntries) };
            Marshal.WriteIntPtr(m.Ptr, m.Cell);
            Marshal.WriteIntPtr(m.Cell, m.Parameters.Length switch
            {
                0 => (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint>)&Run0,
                1 => (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint>)&Run1,
                2 => (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint>)&Run2,
                _ => (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, nint>)&Run3,
            });
            k.Methods.Add(m); methods[m.Ptr] = m;
        }
        return k;
    }
    /// <summary>A class by its full name; a nested one as Outer/Inner.</summary>
    public static Klass Class(string fullName)
    {
        var outer = fullName.Split('/');
        var k = classes.Values.First(c => (c.Namespace.Length == 0 ? c.Name : c.Namespace + "." + c.Name) == outer[0]);
        return outer.Length == 1 ? k : k.Nested.First(n => n.Name == outer[1]);
    }
    internal static Klass ClassOf(nint obj) => classes[Marshal.ReadIntPtr(obj)];
    /// <summary>The method of that name and parameter count, found up the object's class chain.</summary>
    public static Method Method(Klass k, string name, int count) => k.Chain().SelectMany(c => c.Methods).First(m => m.Name == name && m.Parameters.Length == count);

    // The game's own entry points, one per parameter count: the MethodInfo comes last, as IL2CPP passes it.
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })] static nint Run0(nint self, nint m) => methods[m].Body(self, new nint[0]);
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })] static nint Run1(nint self, nint a, nint m) => methods[m].Body(self, new[] { a });
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })] static nint Run2(nint self, nint a, nint b, nint m) => methods[m].Body(self, new[] { a, b });
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })] static nint Run3(nint self, nint a, nint b, nint c, nint m) => methods[m].Body(self, new[] { a, b, c });

    /// <summary>Calls a method as the game does: the function in its code cell, with the MethodInfo last.</summary>
    internal static nint CallCell(Method m, nint self, params nint[] a)
    {
        var slots = a.Append(m.Ptr).Concat(new nint[4]).ToArray();
        return ((delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, nint>)Marshal.ReadIntPtr(m.Cell))(self, slots[0], slots[1], slots[2], slots[3]);
    }

    /// <summary>A zeroed object of the class, its class pointer first.</summary>
    public static nint New(Klass k) { var obj = Alloc(k.Size); Marshal.WriteIntPtr(obj, k.Ptr); return obj; }
    /// <summary>A boxed value: its 8-byte payload at 16.</summary>
    internal static nint Box(string type, long bits) { var obj = New(Class(type)); Marshal.WriteInt64(obj, 16, bits); return obj; }
    /// <summary>A string: length at 16, UTF-16 characters from 20.</summary>
    public static nint String(string text)
    {
        var obj = Alloc(20 + 2 * text.Length);
        Marshal.WriteIntPtr(obj, Class("System.String").Ptr);
        Marshal.WriteInt32(obj, 16, text.Length);
        Marshal.Copy(Encoding.Unicode.GetBytes(text), 0, obj + 20, 2 * text.Length);
        return obj;
    }
    internal static string Text(nint s) => s == 0 ? "" : Marshal.PtrToStringUni(s + 20, Marshal.ReadInt32(s, 16));
    /// <summary>An array: element count at 24, 8-byte elements from 32.</summary>
    public static nint Array(params nint[] items)
    {
        var obj = Alloc(32 + 8 * items.Length);
        Marshal.WriteIntPtr(obj, Class("System.Array").Ptr);
        Marshal.WriteInt64(obj, 24, items.Length);
        Marshal.Copy(items, 0, obj + 32, items.Length);
        return obj;
    }
    public static nint[] Items(nint array) => array == 0 ? System.Array.Empty<nint>() : Enumerable.Range(0, (int)Marshal.ReadInt64(array, 24)).Select(i => Marshal.ReadIntPtr(array, 32 + 8 * i)).ToArray();
    internal static Field Field(nint obj, string name) => ClassOf(obj).Chain().SelectMany(k => k.Fields).First(f => f.Name == name);
    internal static void SetStatic(string type, string name, nint value) => Class(type).Fields.First(f => f.Name == name).StaticValue = value;
}
