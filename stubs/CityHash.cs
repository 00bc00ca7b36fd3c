/*
 * Stand-in for the NuGet package System.Data.HashFunction.CityHash, which the registry doesn't
 * serve: the config, the factory and a hash function built on the served
 * System.Data.HashFunction.Core. 64-bit CityHash only (CityHash64, v1.1), the hash given as its
 * 8 bytes little-endian; the members are the ones the library calls.
 */
using System;
using System.Buffers.Binary;
using System.Data.HashFunction.Core;
using System.Data.HashFunction.Core.Utilities.UnifiedData;
using System.Numerics;
using System.Threading;

namespace System.Data.HashFunction.CityHash
{
    public class CityHashConfig
    {
        public int HashSizeInBits { get; set; } = 64;
    }

    public class CityHashFactory
    {
        public static CityHashFactory Instance { get; } = new CityHashFactory();

        public CityHashFunction Create(CityHashConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }
            // Any size other than 64 throws here, whereas the library's CityHash also offers
            // 32-bit and 128-bit hashes.
            if (config.HashSizeInBits != 64)
            {
                throw new ArgumentOutOfRangeException(nameof(config), "Only 64-bit CityHash is supported.");
            }
            return new CityHashFunction(new CityHashConfig { HashSizeInBits = config.HashSizeInBits });
        }
    }

    public class CityHashFunction : HashFunctionBase
    {
        private const ulong K0 = 0xc3a5c85c97cb3127UL;
        private const ulong K1 = 0xb492b66fbe98f273UL;
        private const ulong K2 = 0x9ae16a3b2f90404fUL;
        private const ulong KMul = 0x9ddfea08eb382d69UL;

        public CityHashConfig Config { get; }

        public override int HashSizeInBits => Config.HashSizeInBits;

        internal CityHashFunction(CityHashConfig config)
        {
            Config = config;
        }

        protected override byte[] ComputeHashInternal(IUnifiedData data, CancellationToken cancellationToken)
        {
            byte[] hash = new byte[8];
            BinaryPrimitives.WriteUInt64LittleEndian(hash, Hash64(data.ToArray(cancellationToken)));
            return hash;
        }

        private static ulong Hash64(ReadOnlySpan<byte> s)
        {
            int len = s.Length;
            if (len <= 16)
            {
                return HashLen0To16(s);
            }
            if (len <= 32)
            {
                return HashLen17To32(s);
            }
            if (len <= 64)
            {
                return HashLen33To64(s);
            }

            ulong x = Fetch64(s, len - 40);
            ulong y = Fetch64(s, len - 16) + Fetch64(s, len - 56);
            ulong z = HashLen16(Fetch64(s, len - 48) + (ulong)len, Fetch64(s, len - 24));
            (ulong First, ulong Second) v = WeakHashLen32WithSeeds(s.Slice(len - 64), (ulong)len, z);
            (ulong First, ulong Second) w = WeakHashLen32WithSeeds(s.Slice(len - 32), y + K1, x);
            x = x * K1 + Fetch64(s, 0);

            for (int pos = 0, end = (len - 1) & ~63; pos < end; pos += 64)
            {
                ReadOnlySpan<byte> p = s.Slice(pos);
                x = Rotate(x + y + v.First + Fetch64(p, 8), 37) * K1;
                y = Rotate(y + v.Second + Fetch64(p, 48), 42) * K1;
                x ^= w.Second;
                y += v.First + Fetch64(p, 40);
                z = Rotate(z + w.First, 33) * K1;
                v = WeakHashLen32WithSeeds(p, v.Second * K1, x + w.First);
                w = WeakHashLen32WithSeeds(p.Slice(32), z + w.Second, y + Fetch64(p, 16));
                (z, x) = (x, z);
            }
            return HashLen16(HashLen16(v.First, w.First) + ShiftMix(y) * K1 + z, HashLen16(v.Second, w.Second) + x);
        }

        private static ulong Fetch64(ReadOnlySpan<byte> s, int i)
        {
            return BinaryPrimitives.ReadUInt64LittleEndian(s.Slice(i));
        }

        private static ulong Fetch32(ReadOnlySpan<byte> s, int i)
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(s.Slice(i));
        }

        private static ulong Rotate(ulong value, int shift)
        {
            return BitOperations.RotateRight(value, shift);
        }

        private static ulong ShiftMix(ulong value)
        {
            return value ^ (value >> 47);
        }

        private static ulong HashLen16(ulong u, ulong v, ulong mul = KMul)
        {
            ulong a = (u ^ v) * mul;
            a ^= a >> 47;
            ulong b = (v ^ a) * mul;
            b ^= b >> 47;
            return b * mul;
        }

        private static ulong HashLen0To16(ReadOnlySpan<byte> s)
        {
            int len = s.Length;
            if (len >= 8)
            {
                ulong mul = K2 + (ulong)len * 2;
                ulong a = Fetch64(s, 0) + K2;
                ulong b = Fetch64(s, len - 8);
                ulong c = Rotate(b, 37) * mul + a;
                ulong d = (Rotate(a, 25) + b) * mul;
                return HashLen16(c, d, mul);
            }
            if (len >= 4)
            {
                ulong mul = K2 + (ulong)len * 2;
                return HashLen16((ulong)len + (Fetch32(s, 0) << 3), Fetch32(s, len - 4), mul);
            }
            if (len > 0)
            {
                uint y = s[0] + ((uint)s[len >> 1] << 8);
                uint z = (uint)len + ((uint)s[len - 1] << 2);
                return ShiftMix(y * K2 ^ z * K0) * K2;
            }
            return K2;
        }

        private static ulong HashLen17To32(ReadOnlySpan<byte> s)
        {
            int len = s.Length;
            ulong mul = K2 + (ulong)len * 2;
            ulong a = Fetch64(s, 0) * K1;
            ulong b = Fetch64(s, 8);
            ulong c = Fetch64(s, len - 8) * mul;
            ulong d = Fetch64(s, len - 16) * K2;
            return HashLen16(Rotate(a + b, 43) + Rotate(c, 30) + d, a + Rotate(b + K2, 18) + c, mul);
        }

        private static ulong HashLen33To64(ReadOnlySpan<byte> s)
        {
            int len = s.Length;
            ulong mul = K2 + (ulong)len * 2;
            ulong a = Fetch64(s, 0) * K2;
            ulong b = Fetch64(s, 8);
            ulong c = Fetch64(s, len - 24);
            ulong d = Fetch64(s, len - 32);
            ulong e = Fetch64(s, 16) * K2;
            ulong f = Fetch64(s, 24) * 9;
            ulong g = Fetch64(s, len - 8);
            ulong h = Fetch64(s, len - 16) * mul;
            ulong u = Rotate(a + g, 43) + (Rotate(b, 30) + c) * 9;
            ulong v = ((a + g) ^ d) + f + 1;
            ulong w = BinaryPrimitives.ReverseEndianness((u + v) * mul) + h;
            ulong x = Rotate(e + f, 42) + c;
            ulong y = (BinaryPrimitives.ReverseEndianness((v + w) * mul) + g) * mul;
            ulong z = e + f + c;
            a = BinaryPrimitives.ReverseEndianness((x + z) * mul + y) + b;
            b = ShiftMix((z + a) * mul + d + h) * mul;
            return b + x;
        }

        private static (ulong First, ulong Second) WeakHashLen32WithSeeds(ReadOnlySpan<byte> s, ulong a, ulong b)
        {
            ulong w = Fetch64(s, 0);
            ulong x = Fetch64(s, 8);
            ulong y = Fetch64(s, 16);
            ulong z = Fetch64(s, 24);
            a += w;
            b = Rotate(b + a + z, 21);
            ulong c = a;
            a += x;
            a += y;
            b += Rotate(a, 44);
            return (a + z, b + c);
        }
    }
}
