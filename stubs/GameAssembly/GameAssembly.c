/* Stand-in for the game's GameAssembly.dll: each il2cpp_* export only forwards to the function that
   the C# side of the stand-in (Runtime.cs) puts in standin_exports at start, in this order. */
typedef void *(*forward)(void *, void *, void *, void *);
forward standin_exports[22];
#define X(i, name) void *name(void *a, void *b, void *c, void *d) { return standin_exports[i](a, b, c, d); }
X(0, il2cpp_gchandle_new) X(1, il2cpp_gchandle_free) X(2, il2cpp_domain_get) X(3, il2cpp_domain_get_assemblies)
X(4, il2cpp_assembly_get_image) X(5, il2cpp_class_from_name) X(6, il2cpp_class_get_parent) X(7, il2cpp_class_get_name)
X(8, il2cpp_class_get_field_from_name) X(9, il2cpp_class_get_nested_types) X(10, il2cpp_class_get_methods)
X(11, il2cpp_method_get_name) X(12, il2cpp_method_get_param_count) X(13, il2cpp_method_get_param)
X(14, il2cpp_type_get_name) X(15, il2cpp_field_get_offset) X(16, il2cpp_field_static_get_value)
X(17, il2cpp_runtime_invoke) X(18, il2cpp_string_new) X(19, il2cpp_string_length) X(20, il2cpp_string_chars)
X(21, il2cpp_object_unbox)
