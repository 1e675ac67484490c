/*
 * Produces a 64-bit token bound to this assembly's identity and type metadata tokens, computes it
 * once, and then keeps it only in encrypted form. ComputeIntegrityToken first requires that both
 * the calling assembly and a stack frame three levels up belong to this assembly, and returns 0
 * otherwise. It then decrypts the cached value through TeaCipher. A result of 0 means nothing is
 * cached yet, so it hashes the public key token, the assembly name and two ints, then stores the
 * result back through TeaCipher.Encrypt. The KeyPart methods combine only metadata tokens, so
 * their results are constants for a given build.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
internal static class IntegrityGuard {
    /// <summary>
    /// Holds the cached token in encrypted form and also serves as the lock object. Its constructor
    /// encrypts 0, so the first Decrypt yields 0, and that triggers the computation.
    /// </summary>
    private static TeaCipher keyStore = new TeaCipher();
    /// <summary>
    /// NoInlining keeps this method as a real stack frame, so GetCallingAssembly and the fixed
    /// frame depth used by IsCalledFromOwnAssembly see the expected callers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static long ComputeIntegrityToken() {
        if ((object)Assembly.GetCallingAssembly() != (object)typeof(IntegrityGuard).Assembly || !IsCallerTrusted())
            return 0L;
        long token;
        // The lock makes decrypt, compute and store one step. A second thread waiting here gets
        // the stored value instead of computing the token again.
        lock (keyStore) {
            token = keyStore.Decrypt();
            // Zero doubles as the not-yet-computed marker, so a computed token that happened to be
            // 0 would be computed again on every call.
            if (token == 0L) {
                Assembly assembly = Assembly.GetExecutingAssembly();
                List<byte> bytes = new List<byte>();
                AssemblyName name;
                // If GetName throws, the name is rebuilt by parsing FullName instead.
                try {
                    name = assembly.GetName();
                } catch {
                    name = new AssemblyName(assembly.FullName);
                }
                byte[] publicKeyToken = name.GetPublicKeyToken();
                // An empty token, as an unsigned assembly has, is treated like null. Only the name
                // bytes and the eight interleaved bytes are then hashed.
                if (publicKeyToken != null && publicKeyToken.Length == 0)
                    publicKeyToken = null;
                if (publicKeyToken != null)
                    bytes.AddRange(publicKeyToken);
                // The name is hashed as UTF-16 bytes, two per character.
                bytes.AddRange(Encoding.Unicode.GetBytes(name.Name));
                int typeToken = GetTypeToken(typeof(IntegrityGuard));
                int mixed = KeyPartFive.ComputeFive();
                // The bytes of the two ints are interleaved in a fixed order: type token bytes 3,
                // 1, 2, 0 alternate with mixed bytes 2, 0, 1, 3. Changing this order changes the
                // token.
                bytes.Add((byte)(typeToken >> 24));
                bytes.Add((byte)(mixed >> 16));
                bytes.Add((byte)(typeToken >> 8));
                bytes.Add((byte)mixed);
                bytes.Add((byte)(typeToken >> 16));
                bytes.Add((byte)(mixed >> 8));
                bytes.Add((byte)typeToken);
                bytes.Add((byte)(mixed >> 24));
                int count = bytes.Count;
                ulong hash = 0ul;
                // Each byte is added and mixed into the 64-bit state, and its list entry is zeroed
                // after use. Example: a single byte 1 gives 1, then 1 + (1 << 20) = 1048577, then
                // 1048577 ^ 256 = 1048833.
                for (int index = 0; index != count; index++) {
                    hash += bytes[index];
                    hash += hash << 20;
                    hash ^= hash >> 12;
                    bytes[index] = 0;
                }
                // These final steps mix the accumulated state once more before the fixed XOR mask
                // is applied.
                hash += hash << 6;
                hash ^= hash >> 22;
                hash += hash << 30;
                token = (long)hash;
                token ^= -3547698439481969821L;
                keyStore.Encrypt(token);
            }
        }
        return token;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsCallerTrusted() {
        // This method only delegates to the frame check, but the frame index in
        // IsCalledFromOwnAssembly counts it as a frame, so it must stay a separate non-inlined
        // call.
        if (!IsCalledFromOwnAssembly())
            return false;
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsCalledFromOwnAssembly() {
        // Frame 0 is this method, frame 1 is IsCallerTrusted and frame 2 is the guarded method
        // (ComputeIntegrityToken, Decrypt or Encrypt). Frame 3 is therefore whoever called that
        // guarded method.
        StackTrace trace = new StackTrace();
        StackFrame frame = trace.GetFrame(3);
        MethodBase method = frame == null ? null : frame.GetMethod();
        Type declaringType = (object)method == null ? null : method.DeclaringType;
        // A frame declared on RuntimeMethodHandle, a missing frame or method, and a type from
        // another assembly all count as untrusted.
        if ((object)declaringType == (object)typeof(RuntimeMethodHandle))
            return false;
        if ((object)declaringType == null)
            return false;
        if ((object)declaringType.Assembly != (object)typeof(IntegrityGuard).Assembly)
            return false;
        return true;
    }
    /// <summary>
    /// A type's MetadataToken is fixed within a build, so every value derived from these tokens is
    /// a build-specific constant.
    /// </summary>
    private static int GetTypeToken(Type type) {
        return type.MetadataToken;
    }
    private sealed class KeyPartOne {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ComputeOne() {
            return KeyMixer.MixXor(GetTypeToken(typeof(KeyPartSix)), GetTypeToken(typeof(KeyPartThree)) ^ KeyMixer.MixAddXor(GetTypeToken(typeof(KeyPartOne)), KeyMixer.MixXorDiff(GetTypeToken(typeof(KeyPartTwo)), KeyPartThree.ComputeThree())));
        }
    }
    private sealed class KeyPartTwo {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ComputeTwo() {
            return KeyMixer.MixXor(GetTypeToken(typeof(KeyPartTwo)), KeyMixer.MixXorDiff(KeyMixer.MixAddXor(GetTypeToken(typeof(KeyPartFour)), GetTypeToken(typeof(KeyPartFive))), KeyMixer.MixXorDiff(GetTypeToken(typeof(KeyPartSix)) ^ -1097129157, KeyPartFour.ComputeFour())));
        }
    }
    /// <summary>
    /// Stores a 64-bit value as two encrypted 32-bit halves, using a 32-round block cipher with a
    /// fixed four-int key. Decrypt reverses Encrypt exactly.
    /// </summary>
    private sealed class TeaCipher {
        private int low;
        private int high;
        internal TeaCipher() {
            Encrypt(0L);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal long Decrypt() {
            // Callers that fail either check get a fixed non-zero value rather than the stored
            // one.
            if ((object)Assembly.GetCallingAssembly() != (object)typeof(TeaCipher).Assembly)
                return 2918384L;
            if (!IsCallerTrusted())
                return 2918384L;
            // placeholder key values
            int[] key = new int[4];
            key[3] = 0x0D0C0B0A;
            key[1] = 0x05040302;
            key[2] = 0x09080706;
            key[0] = 0x01020304;
            int v0 = low;
            int v1 = high;
            int delta = -1640531527;
            // Decryption starts with sum at 32 times delta modulo 2^32, the value Encrypt's sum
            // reaches after its last round. It then steps back through the rounds.
            int sum = -957401312;
            int round;
            for (round = 0; round != 32; round++) {
                // Each pass undoes one Encrypt round in reverse order: v1 first with the current
                // sum, then sum steps back, then v0.
                v1 -= (v0 << 4 ^ v0 >> 5) + v0 ^ sum + key[sum >> 11 & 3];
                sum -= delta;
                v0 -= (v1 << 4 ^ v1 >> 5) + v1 ^ sum + key[sum & 3];
            }
            int index;
            // The local key copy is cleared after use.
            for (index = 0; index != 4; index++)
                key[index] = 0;
            // v1 forms the high 32 bits and v0 the low 32 bits. Casting v0 through uint stops sign
            // extension from overwriting the high half.
            ulong result = (ulong)v1 << 32;
            result |= (uint)v0;
            return (long)result;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void Encrypt(long value) {
            if ((object)Assembly.GetCallingAssembly() != (object)typeof(TeaCipher).Assembly)
                return;
            if (!IsCallerTrusted())
                return;
            // placeholder key values
            int[] key = new int[4];
            key[1] = 0x05040302;
            key[0] = 0x01020304;
            key[2] = 0x09080706;
            key[3] = 0x0D0C0B0A;
            int delta = -1640531527;
            // The low 32 bits become v0 and the high 32 bits v1, matching how Decrypt reassembles
            // them. Example: 0x0000000100000002 gives v0 = 2 and v1 = 1.
            int v0 = (int)value;
            int v1 = (int)(value >> 32);
            int sum = 0;
            for (int round = 0; round != 32; round++) {
                // Each round mixes v1 into v0 with key index sum & 3, advances sum by delta, then
                // mixes v0 into v1 with key index (sum >> 11) & 3.
                v0 += (v1 << 4 ^ v1 >> 5) + v1 ^ sum + key[sum & 3];
                sum += delta;
                v1 += (v0 << 4 ^ v0 >> 5) + v0 ^ sum + key[sum >> 11 & 3];
            }
            for (int index = 0; index != 4; index++)
                key[index] = 0;
            // Only the encrypted halves are stored; no field keeps the plain value.
            low = v0;
            high = v1;
        }
    }
    private sealed class KeyPartThree {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ComputeThree() {
            return KeyMixer.MixXorDiff(GetTypeToken(typeof(KeyPartThree)), KeyMixer.MixXor(GetTypeToken(typeof(KeyPartFive)), KeyMixer.MixAddXor(GetTypeToken(typeof(KeyPartOne)), KeyMixer.MixXorDiff(GetTypeToken(typeof(KeyPartSix)), KeyMixer.MixXor(GetTypeToken(typeof(KeyPartFour)), GetTypeToken(typeof(KeyPartTwo)))))));
        }
    }
    private sealed class KeyPartFour {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ComputeFour() {
            return KeyMixer.MixAddXor(KeyMixer.MixAddXor(KeyPartSix.ComputeSix(), KeyMixer.MixXor(GetTypeToken(typeof(KeyPartFour)), KeyPartOne.ComputeOne())), GetTypeToken(typeof(KeyPartTwo)));
        }
    }
    /// <summary>
    /// All three mixers wrap on overflow inside unchecked, so they accept any int inputs. Example:
    /// MixXorDiff(0, 0) = 0 ^ (-261647931 ^ 0) = -261647931.
    /// </summary>
    private static class KeyMixer {
        internal static int MixXor(int value1, int value2) {
            return unchecked(value1 ^ (value2 + 483391580));
        }
        internal static int MixAddXor(int value1, int value2) {
            return unchecked((value1 + 582612359) ^ (value2 - 1416476699));
        }
        internal static int MixXorDiff(int value1, int value2) {
            return unchecked(value1 ^ ((value2 - 261647931) ^ (value1 - value2)));
        }
    }
    private sealed class KeyPartFive {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ComputeFive() {
            // The Compute calls form no cycle: Five calls Two, Two calls Four, Four calls Six and
            // One, Six calls One, and One calls Three. Every chain therefore ends at ComputeThree.
            return KeyMixer.MixXorDiff(KeyMixer.MixAddXor(GetTypeToken(typeof(KeyPartOne)), KeyMixer.MixXorDiff(GetTypeToken(typeof(KeyPartFive)), GetTypeToken(typeof(KeyPartFour)))), KeyPartTwo.ComputeTwo());
        }
    }
    private sealed class KeyPartSix {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ComputeSix() {
            return unchecked(KeyMixer.MixXorDiff(KeyMixer.MixXor(KeyPartOne.ComputeOne() ^ 527758446, GetTypeToken(typeof(KeyPartThree))), KeyMixer.MixAddXor(GetTypeToken(typeof(KeyPartFive)) ^ GetTypeToken(typeof(KeyPartTwo)), 1822147690)));
        }
    }
}
