// Stand-in for FishNet's serializers (FishNet.Serializing): byte writers/readers, registered and reflected serializers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Serializing
{
    public static class GenericWriter<T>
    {
        public static Action<Writer, T> Write { get; set; }
        public static void SetWrite(Action<Writer, T> value) => Write = value;
    }

    public static class GenericReader<T>
    {
        public static Func<Reader, T> Read { get; set; }
        public static void SetRead(Func<Reader, T> value) => Read = value;
    }

    /// <summary>
    /// Writes numbers at their full fixed size through BinaryWriter. Strings go out as a null flag,
    /// then BinaryWriter's length-prefixed UTF-8, so the bytes match only this Reader and not
    /// FishNet's own format.
    /// </summary>
    public class Writer
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _out;
        public Writer() { _out = new BinaryWriter(_stream, Encoding.UTF8); }
        /// <summary>
        /// Returns a copy holding exactly the written bytes, while FishNet's GetBuffer hands back
        /// its internal array, which can be longer than Length.
        /// </summary>
        public byte[] GetBuffer() => _stream.ToArray();
        public ArraySegment<byte> GetArraySegment() => new ArraySegment<byte>(_stream.ToArray());

        public void WriteBoolean(bool value) => _out.Write(value);
        public void WriteUInt8Unpacked(byte value) => _out.Write(value);
        public void WriteInt8Unpacked(sbyte value) => _out.Write(value);
        public void WriteInt16(short value) => _out.Write(value);
        public void WriteUInt16(ushort value) => _out.Write(value);
        public void WriteInt32(int value) => _out.Write(value);
        public void WriteUInt32(uint value) => _out.Write(value);
        public void WriteInt64(long value) => _out.Write(value);
        public void WriteUInt64(ulong value) => _out.Write(value);
        public void WriteSingle(float value) => _out.Write(value);
        public void WriteDouble(double value) => _out.Write(value);
        public void WriteChar(char value) => _out.Write(value);
        public void WriteString(string value) { _out.Write(value != null); if (value != null) _out.Write(value); }
        public void WriteBytesAndSize(byte[] value) { WriteInt32(value?.Length ?? -1); if (value != null) _out.Write(value); }
        public void WriteVector3(Vector3 value) { WriteSingle(value.x); WriteSingle(value.y); WriteSingle(value.z); }
        public void WriteQuaternion(Quaternion value) { WriteSingle(value.x); WriteSingle(value.y); WriteSingle(value.z); WriteSingle(value.w); }
        public void WriteNetworkObject(NetworkObject value) => WriteInt32(value != null ? value.ObjectId : -1);
        public void WriteNetworkBehaviour(NetworkBehaviour value) { WriteInt32(value != null ? value.ObjectId : -1); if (value != null) WriteUInt8Unpacked(value.ComponentIndex); }
        public void Write<T>(T value) { if (GenericWriter<T>.Write != null) GenericWriter<T>.Write(this, value); else Serializers.Write(this, typeof(T), value); }
    }

    /// <summary>
    /// Nothing is pooled: each PooledWriter is a new writer, and there is no pool to return it to.
    /// </summary>
    public class PooledWriter : Writer { }

    public class Reader
    {
        private BinaryReader _in;
        public NetworkManager NetworkManager;
        public Reader() : this(new ArraySegment<byte>(Array.Empty<byte>()), null) { }
        public Reader(ArraySegment<byte> segment, NetworkManager networkManager) => Initialize(segment, networkManager);
        public void Initialize(ArraySegment<byte> segment, NetworkManager networkManager)
        {
            // Copies the segment into its own stream, so later changes to the source array don't
            // show through.
            _in = new BinaryReader(new MemoryStream(segment.ToArray(), false), Encoding.UTF8); NetworkManager = networkManager;
        }

        public bool ReadBoolean() => _in.ReadBoolean();
        public byte ReadUInt8Unpacked() => _in.ReadByte();
        public sbyte ReadInt8Unpacked() => _in.ReadSByte();
        public short ReadInt16() => _in.ReadInt16();
        public ushort ReadUInt16() => _in.ReadUInt16();
        public int ReadInt32() => _in.ReadInt32();
        public uint ReadUInt32() => _in.ReadUInt32();
        public long ReadInt64() => _in.ReadInt64();
        public ulong ReadUInt64() => _in.ReadUInt64();
        public float ReadSingle() => _in.ReadSingle();
        public double ReadDouble() => _in.ReadDouble();
        public char ReadChar() => _in.ReadChar();
        public string ReadStringAllocated() => _in.ReadBoolean() ? _in.ReadString() : null;
        public byte[] ReadBytesAndSizeAllocated() { int n = ReadInt32(); return n < 0 ? null : _in.ReadBytes(n); }
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkObject ReadNetworkObject() => Spawned(ReadInt32());
        public NetworkBehaviour ReadNetworkBehaviour()
        {
            int id = ReadInt32(); if (id < 0) return null;
            byte index = ReadUInt8Unpacked(); var nob = Spawned(id);
            return nob != null && index < nob.NetworkBehaviours.Length ? nob.NetworkBehaviours[index] : null;
        }
        /// <summary>
        /// Ids resolve only among objects spawned in this process, through the reader's manager or
        /// else the first registered one. An unknown id reads as null.
        /// </summary>
        private NetworkObject Spawned(int id) => id < 0 ? null : (NetworkManager ?? InstanceFinder.NetworkManager)?.GetSpawned(id);
        public T Read<T>() => GenericReader<T>.Read != null ? GenericReader<T>.Read(this) : (T)Serializers.Read(this, typeof(T));
    }

    public class PooledReader : Reader
    {
        public PooledReader() { }
        public PooledReader(ArraySegment<byte> segment, NetworkManager networkManager) : base(segment, networkManager) { }
    }

    // Falls back, for types without a GenericWriter/GenericReader, to the code's own Write*/Read* extension methods, then to member-wise serialization.
    internal static class Serializers
    {
        private static readonly Dictionary<Type, MethodInfo> _writers = new Dictionary<Type, MethodInfo>(), _readers = new Dictionary<Type, MethodInfo>();
        private static readonly object[] _none = Array.Empty<object>();

        /// <summary>
        /// FishNet finds serializers at build time through code generation. Here they are searched
        /// by reflection on first use, and the first match in assembly load order wins. The result
        /// is cached per type, a miss included, so an extension in an assembly loaded after that
        /// first lookup is never found.
        /// </summary>
        private static MethodInfo Extension(Type type, bool write)
        {
            var cache = write ? _writers : _readers;
            lock (cache)
            {
                if (cache.TryGetValue(type, out var found)) return found;
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.IsDynamic || assembly == typeof(Writer).Assembly) continue;
                    Type[] types;
                    try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (var t in types)
                    {
                        if (!t.IsAbstract || !t.IsSealed || !t.IsDefined(typeof(ExtensionAttribute), false)) continue;
                        foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                        {
                            if (m.IsGenericMethodDefinition || !m.IsDefined(typeof(ExtensionAttribute), false)) continue;
                            var p = m.GetParameters();
                            if (write && m.Name.StartsWith("Write") && p.Length == 2 && typeof(Writer).IsAssignableFrom(p[0].ParameterType) && p[1].ParameterType == type) found = m;
                            else if (!write && m.Name.StartsWith("Read") && p.Length == 1 && typeof(Reader).IsAssignableFrom(p[0].ParameterType) && m.ReturnType == type) found = m;
                            if (found != null) break;
                        }
                        if (found != null) break;
                    }
                    if (found != null) break;
                }
                return cache[type] = found;
            }
        }

        /// <summary>
        /// Takes public fields and auto-properties with a setter, in metadata order. Writer and
        /// reader list them the same way only when both run the same build of the type.
        /// </summary>
        private static IEnumerable<MemberInfo> Members(Type type) =>
            type.GetFields(BindingFlags.Public | BindingFlags.Instance).Cast<MemberInfo>()
                .Concat(type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetSetMethod() != null && p.DeclaringType.GetField("<" + p.Name + ">k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance) != null))
                .OrderBy(m => m.MetadataToken);

        internal static void Write(Writer w, Type type, object value)
        {
            var generic = typeof(GenericWriter<>).MakeGenericType(type).GetProperty("Write").GetValue(null) as Delegate;
            if (generic != null) { generic.DynamicInvoke(w, value); return; }
            var ext = Extension(type, true);
            if (ext != null) { ext.Invoke(null, new[] { w, value }); return; }
            var nullable = Nullable.GetUnderlyingType(type);
            if (nullable != null) { w.WriteBoolean(value != null); if (value != null) Write(w, nullable, value); return; }
            if (type.IsEnum) { Write(w, Enum.GetUnderlyingType(type), Convert.ChangeType(value, Enum.GetUnderlyingType(type))); return; }
            switch (value)
            {
                case bool v: w.WriteBoolean(v); return;
                case byte v: w.WriteUInt8Unpacked(v); return;
                case sbyte v: w.WriteInt8Unpacked(v); return;
                case short v: w.WriteInt16(v); return;
                case ushort v: w.WriteUInt16(v); return;
                case int v: w.WriteInt32(v); return;
                case uint v: w.WriteUInt32(v); return;
                case long v: w.WriteInt64(v); return;
                case ulong v: w.WriteUInt64(v); return;
                case float v: w.WriteSingle(v); return;
                case double v: w.WriteDouble(v); return;
                case char v: w.WriteChar(v); return;
            }
            if (type == typeof(string)) { w.WriteString((string)value); return; }
            if (type == typeof(byte[])) { w.WriteBytesAndSize((byte[])value); return; }
            if (typeof(NetworkObject).IsAssignableFrom(type)) { w.WriteNetworkObject(value as NetworkObject); return; }
            if (typeof(NetworkBehaviour).IsAssignableFrom(type)) { w.WriteNetworkBehaviour(value as NetworkBehaviour); return; }
            var element = type.IsArray ? type.GetElementType() : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
            if (element != null)
            {
                var list = value as IList; w.WriteInt32(list?.Count ?? -1);
                if (list != null) foreach (var item in list) Write(w, element, item);
                return;
            }
            if (!type.IsValueType) { w.WriteBoolean(value != null); if (value == null) return; }
            foreach (var m in Members(type)) Write(w, m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType, m is FieldInfo f2 ? f2.GetValue(value) : ((PropertyInfo)m).GetValue(value));
        }

        internal static object Read(Reader r, Type type)
        {
            var generic = typeof(GenericReader<>).MakeGenericType(type).GetProperty("Read").GetValue(null) as Delegate;
            if (generic != null) return generic.DynamicInvoke(r);
            var ext = Extension(type, false);
            if (ext != null) return ext.Invoke(null, new object[] { r });
            var nullable = Nullable.GetUnderlyingType(type);
            if (nullable != null) return r.ReadBoolean() ? Read(r, nullable) : null;
            if (type.IsEnum) return Enum.ToObject(type, Read(r, Enum.GetUnderlyingType(type)));
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return r.ReadBoolean();
                case TypeCode.Byte: return r.ReadUInt8Unpacked();
                case TypeCode.SByte: return r.ReadInt8Unpacked();
                case TypeCode.Int16: return r.ReadInt16();
                case TypeCode.UInt16: return r.ReadUInt16();
                case TypeCode.Int32: return r.ReadInt32();
                case TypeCode.UInt32: return r.ReadUInt32();
                case TypeCode.Int64: return r.ReadInt64();
                case TypeCode.UInt64: return r.ReadUInt64();
                case TypeCode.Single: return r.ReadSingle();
                case TypeCode.Double: return r.ReadDouble();
                case TypeCode.Char: return r.ReadChar();
                case TypeCode.String: return r.ReadStringAllocated();
            }
            if (type == typeof(byte[])) return r.ReadBytesAndSizeAllocated();
            if (typeof(NetworkObject).IsAssignableFrom(type)) { var nob = r.ReadNetworkObject(); return type.IsInstanceOfType(nob) ? nob : null; }
            if (typeof(NetworkBehaviour).IsAssignableFrom(type)) { var nb = r.ReadNetworkBehaviour(); return type.IsInstanceOfType(nb) ? nb : null; }
            if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                int count = r.ReadInt32(); if (count < 0) return null;
                var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var list = type.IsArray ? (IList)Array.CreateInstance(element, count) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < count; i++) { var item = Read(r, element); if (type.IsArray) list[i] = item; else list.Add(item); }
                return list;
            }
            if (!type.IsValueType && !r.ReadBoolean()) return null;
            object result = Activator.CreateInstance(type, true);
            foreach (var m in Members(type))
            {
                if (m is FieldInfo f) f.SetValue(result, Read(r, f.FieldType));
                else ((PropertyInfo)m).SetValue(result, Read(r, ((PropertyInfo)m).PropertyType));
            }
            return result;
        }
    }
}
