/*
 * Calls CoreFoundation and Security.framework through P/Invoke to store, read and delete
 * generic-password Keychain items identified by service and account. The framework constants are
 * resolved once, when the type loads, through dlopen and dlsym, and every call builds a CF
 * dictionary from them. StoreKey first deletes any existing item, then adds the bytes either with
 * a user-presence access control or with the when-unlocked, this-device-only accessibility class.
 * Each method releases the CF objects it created in a finally block. ReadKey returns a managed
 * copy of the item's bytes, or null.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Welnovo.Security;

/// <summary>
/// Přímé CoreFoundation / Security.framework bindingy pro Keychain.
///
/// Klíč se do Keychainu zapisuje jako generic password. S biometrií je položka
/// chráněná přes <c>SecAccessControlCreateWithFlags</c> (.userPresence) a atribut
/// <c>kSecAttrAccessControl</c>.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacKeychain
{
    private const string CF = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string SEC = "/System/Library/Frameworks/Security.framework/Security";
    private const string LIB = "/usr/lib/libSystem.dylib";
    private const uint Utf8 = 0x08000100;
    // SecAccessControlCreateFlags: kSecAccessControlUserPresence — Touch ID nebo heslo
    private const ulong FlagUserPresence = 1UL << 0;

    /// <summary>
    /// Loaded with RTLD_NOW and kept for the life of the process. These handles serve only as dlsym
    /// handles for the globals below.
    /// </summary>
    private static readonly nint SecLib = dlopen(SEC, 0x2 /* RTLD_NOW */);
    private static readonly nint CfLib = dlopen(CF, 0x2);

    // Základní CF typy z CF proměnných (CFTypeRef = typedef const void*)
    [DllImport(LIB)] private static extern nint dlopen(string path, int mode);
    [DllImport(LIB)] private static extern nint dlsym(nint handle, string symbol);
    [DllImport(CF)] private static extern nint CFStringCreateWithBytes(nint a, byte[] b, nint n, uint enc, [MarshalAs(UnmanagedType.I1)] bool ext);
    [DllImport(CF)] private static extern nint CFDataCreate(nint a, byte[] b, nint len);
    [DllImport(CF)] private static extern nint CFDataGetLength(nint d);
    [DllImport(CF)] private static extern nint CFDataGetBytePtr(nint d);
    [DllImport(CF)] private static extern nint CFDictionaryCreate(nint a, nint[] keys, nint[] vals, nint n, nint kcb, nint vcb);
    [DllImport(CF)] private static extern void CFRelease(nint cf);

    [DllImport(SEC)] private static extern int SecItemAdd(nint attrs, nint result);
    [DllImport(SEC)] private static extern int SecItemCopyMatching(nint query, out nint result);
    [DllImport(SEC)] private static extern int SecItemDelete(nint query);
    [DllImport(SEC)] private static extern nint SecAccessControlCreateWithFlags(nint a, nint protection, nuint flags, out nint error);

    // Symboly Security.framework jsou konstantní proměnné; dlsym hledá ukazatel, ten dereferuj
    private static nint Global(nint lib, string name)
    {
        // A missing symbol yields zero instead of an exception.
        var p = dlsym(lib, name);
        return p == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(p);
    }

    /// <summary>
    /// The caller owns the returned CF string and must CFRelease it.
    /// </summary>
    private static nint CFStr(string s)
    {
        var utf8 = Encoding.UTF8.GetBytes(s);
        return CFStringCreateWithBytes(IntPtr.Zero, utf8, utf8.Length, Utf8, false);
    }

    /// <summary>
    /// With the standard CFType callbacks the dictionary retains its keys and values, so callers
    /// can release their own references once it is built.
    /// </summary>
    private static nint Dict(nint[] keys, nint[] vals)
        => CFDictionaryCreate(IntPtr.Zero, keys, vals, keys.Length, KeyCB, ValCB);

    /// <summary>
    /// Static readonly fields initialise in textual order, so SecLib and CfLib are loaded before
    /// these lookups run. The two callback fields take the symbol address itself rather than the
    /// value behind it, because CFDictionaryCreate expects pointers to the callback structs.
    /// </summary>
    private static readonly nint
        kSecClass = Global(SecLib, "kSecClass"),
        kSecClassGenericPw = Global(SecLib, "kSecClassGenericPassword"),
        kSecAttrService = Global(SecLib, "kSecAttrService"),
        kSecAttrAccount = Global(SecLib, "kSecAttrAccount"),
        kSecValueData = Global(SecLib, "kSecValueData"),
        kSecReturnData = Global(SecLib, "kSecReturnData"),
        kSecMatchLimit = Global(SecLib, "kSecMatchLimit"),
        kSecMatchLimitOne = Global(SecLib, "kSecMatchLimitOne"),
        kSecAttrAccessible = Global(SecLib, "kSecAttrAccessible"),
        kSecAttrAccessibleWhenUnlockedThisDeviceOnly = Global(SecLib, "kSecAttrAccessibleWhenUnlockedThisDeviceOnly"),
        kSecAttrAccessControl = Global(SecLib, "kSecAttrAccessControl"),
        kSecUseOperationPrompt = Global(SecLib, "kSecUseOperationPrompt"),
        kCFBooleanTrue = Global(CfLib, "kCFBooleanTrue"),
        KeyCB = dlsym(CfLib, "kCFTypeDictionaryKeyCallBacks"),
        ValCB = dlsym(CfLib, "kCFTypeDictionaryValueCallBacks");

    /// <summary>
    /// Returns true only when SecItemAdd reports success. If the access control cannot be created
    /// it returns false without adding anything, although Delete has already removed any earlier
    /// item.
    /// </summary>
    public static bool StoreKey(string service, string account, byte[] key, bool biometric)
    {
        // Vždy nejdřív smaž předchozí (jinak zápis selže s -25299 duplicate)
        Delete(service, account);

        var svc = CFStr(service);
        var acct = CFStr(account);
        var data = CFDataCreate(IntPtr.Zero, key, key.Length);
        nint ac = IntPtr.Zero;
        try
        {
            nint[] keys, vals;
            if (biometric)
            {
                // User presence accepts biometrics or the device password. The accessibility class
                // travels inside the access control, so this branch does not also set
                // kSecAttrAccessible.
                ac = SecAccessControlCreateWithFlags(IntPtr.Zero, kSecAttrAccessibleWhenUnlockedThisDeviceOnly, (nuint)FlagUserPresence, out var err);
                if (ac == IntPtr.Zero)
                {
                    return false;
                }

                keys = [kSecClass, kSecAttrService, kSecAttrAccount, kSecValueData, kSecAttrAccessControl];
                vals = [kSecClassGenericPw, svc, acct, data, ac];
            }
            else
            {
                keys = [kSecClass, kSecAttrService, kSecAttrAccount, kSecValueData, kSecAttrAccessible];
                vals = [kSecClassGenericPw, svc, acct, data, kSecAttrAccessibleWhenUnlockedThisDeviceOnly];
            }

            var attrs = Dict(keys, vals);
            var s = SecItemAdd(attrs, IntPtr.Zero);
            CFRelease(attrs);
            return s == 0; // errSecSuccess
        }
        finally
        {
            CFRelease(svc);
            CFRelease(acct);
            CFRelease(data);
            if (ac != IntPtr.Zero)
            {
                CFRelease(ac);
            }
        }
    }

    /// <summary>Přečte klíč; s biometrií zobrazí systémový Touch ID dialog (prompt).</summary>
    public static byte[]? ReadKey(string service, string account, string prompt)
    {
        var svc = CFStr(service);
        var acct = CFStr(account);
        var promptStr = CFStr(prompt);
        try
        {
            // Match-limit-one together with return-data makes the result a single CFData that the
            // caller owns. The prompt text is used when the item's access control asks for
            // authentication.
            var query = Dict(
                [kSecClass, kSecAttrService, kSecAttrAccount, kSecReturnData, kSecMatchLimit, kSecUseOperationPrompt],
                [kSecClassGenericPw, svc, acct, kCFBooleanTrue, kSecMatchLimitOne, promptStr]);
            var status = SecItemCopyMatching(query, out var result);
            CFRelease(query);
            // Any non-zero status maps to null, including item-not-found and a cancelled prompt.
            if (status != 0 || result == IntPtr.Zero)
            {
                return null;
            }

            // The bytes are copied out before the CFData is released, because the byte pointer is
            // valid only while that object lives.
            var len = (int)CFDataGetLength(result);
            var ptr = CFDataGetBytePtr(result);
            var bytes = new byte[len];
            Marshal.Copy(ptr, bytes, 0, len);
            CFRelease(result);
            return bytes;
        }
        finally
        {
            CFRelease(svc);
            CFRelease(acct);
            CFRelease(promptStr);
        }
    }

    public static void Delete(string service, string account)
    {
        var svc = CFStr(service);
        var acct = CFStr(account);
        try
        {
            var query = Dict(
                [kSecClass, kSecAttrService, kSecAttrAccount],
                [kSecClassGenericPw, svc, acct]);
            // The status is ignored, so deleting an item that does not exist is silent.
            SecItemDelete(query);
            CFRelease(query);
        }
        finally
        {
            CFRelease(svc);
            CFRelease(acct);
        }
    }
}
