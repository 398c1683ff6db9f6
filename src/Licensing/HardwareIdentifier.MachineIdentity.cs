/*
 * Builds a per-machine key string from hardware data read through System.Management queries and
 * the network interface list, and supplies helpers for named-stream file I/O, whole-file reads and
 * writes, and RSA signature checks. Each Read method queries once per process: it sets its flag
 * and caches the result in a static field even when the query fails, so later calls return the
 * cached value without querying again. BuildDeviceKey picks a hardware identity, prefixes
 * ProductName, encrypts it with EncryptString and reshapes part of the ciphertext into a grouped
 * key. BuildLicenseKey applies the same shaping to a decoded constant and calls BuildDeviceKey
 * first when asked to store.
 */
namespace Licensing
{
using System;
using System.IO;
using System.Security.Cryptography;
using System.Runtime;
using System.Reflection.Emit;
using System.Text;
using System.Configuration.Assemblies;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using System.ComponentModel;
using Microsoft.Win32;
using System.Security.Principal;
using App.Licensing;

internal partial class HardwareIdentifier : LicenseProvider
{

    /// <summary>
    /// Key and IV for EncryptString. While their contents stay unchanged, the same input always
    /// encrypts to the same output, which keeps derived keys stable across calls and runs.
    /// </summary>
    private static readonly byte[] StringEncryptionKey = new byte[32];
    private static readonly byte[] EncryptionIV = new byte[16];

    [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static string EncryptString (string text)
    {
        // The cipher comes from LicenseChecker.CreateCipher and only its mode is set here, so it
        // must accept a 32-byte key and a 16-byte IV.
        SymmetricAlgorithm algorithm = LicenseChecker.CreateCipher();
        algorithm.Mode = CipherMode.CBC;
        ICryptoTransform encryptor = algorithm.CreateEncryptor (StringEncryptionKey, EncryptionIV);
        MemoryStream output = new MemoryStream ();
        CryptoStream cryptoStream = new CryptoStream (output, encryptor, CryptoStreamMode.Write);
        // Encoding.Unicode is UTF-16 little-endian, so each character of text becomes two bytes
        // before encryption.
        byte[] data = System.Text.Encoding.Unicode.GetBytes (text);
        cryptoStream.Write (data, 0, data.Length);
        // FlushFinalBlock writes the last, padded block into output; reading output before this
        // call would drop it.
        cryptoStream.FlushFinalBlock ();
        byte[] encrypted = output.ToArray ();
        output.Close ();
        cryptoStream.Close ();
        return System.Convert.ToBase64String (encrypted);
    }

    /// <summary>
    /// When store is true, DeviceKey is rebuilt, ProductName is prefixed, and the result is kept in
    /// LastLicenseKey. With false, the key depends only on the decoded constant.
    /// </summary>
    internal static string BuildLicenseKey (bool store)
    {
        if (store) BuildDeviceKey();
        string key = LicenseChecker.DecodeString(4036);
        if (store && ProductName.Length>0) key=ProductName+key;
        key=EncryptString(key);
        byte[] bytes=System.Text.Encoding.Unicode.GetBytes(key);
        key="";
        // Only bytes 0 to 15 of the UTF-16 form of the base64 text are used, which are its first 8
        // characters. Base64 characters are ASCII, so bytes 1, 3, ..., 15 are always 0, and the
        // base64 text must have at least 8 characters.
        for(int i=0;i<16;i++) key+=bytes[i].ToString(LicenseChecker.DecodeString(4020));
        key=LicenseChecker.DecodeString(3408)+key+LicenseChecker.DecodeString(3412);
        // Each Insert position counts the strings already inserted, so the four calls must run in
        // this order. The string must be at least 24 characters long before the last call, or
        // Insert throws.
        key=key.Insert(9,LicenseChecker.DecodeString(2164));
        key=key.Insert(14,LicenseChecker.DecodeString(2164));
        key=key.Insert(19,LicenseChecker.DecodeString(2164));
        key=key.Insert(24,LicenseChecker.DecodeString(2164));
        if (store) LastLicenseKey=key;
        return key;
    }

    // Special HW ID which is fixed per computer
    internal static string BuildDeviceKey()
    {
      DeviceKey="";
      // A cached key is reused only when it has at least 29 characters. Otherwise the sources are
      // tried in order, and the next one runs only when the previous call throws; an empty result
      // is kept as is.
      if (CachedDeviceKey!=null && CachedDeviceKey.Length>=29) DeviceKey=CachedDeviceKey; else {
      try {
        DeviceKey=ReadBoardIdentity();
      }
      catch {
        try {
          DeviceKey=ReadFallbackIdentity();
        }
        catch {
          try {
            DeviceKey=ReadBiosSerial();
          }
          catch {
            DeviceKey="";
          }
        }
      }
      }
      // From here the steps match BuildLicenseKey: suffix, product prefix, encryption, then the
      // first 16 UTF-16 bytes of the base64 text, formatted and grouped at the same positions.
      DeviceKey+=LicenseChecker.DecodeString(4040);
      if (ProductName.Length>0) DeviceKey=ProductName+DeviceKey;
      DeviceKey=EncryptString(DeviceKey);
      byte[] bytes=System.Text.Encoding.Unicode.GetBytes(DeviceKey);
      DeviceKey="";
      for(int i=0;i<16;i++) DeviceKey+=bytes[i].ToString(LicenseChecker.DecodeString(4020));
      DeviceKey=LicenseChecker.DecodeString(3408)+DeviceKey+LicenseChecker.DecodeString(3412);
      DeviceKey=DeviceKey.Insert(9,LicenseChecker.DecodeString(2164));
      DeviceKey=DeviceKey.Insert(14,LicenseChecker.DecodeString(2164));
      DeviceKey=DeviceKey.Insert(19,LicenseChecker.DecodeString(2164));
      DeviceKey=DeviceKey.Insert(24,LicenseChecker.DecodeString(2164));
      return DeviceKey;
    }

    /// <summary>
    /// Returns 0 when any exception occurs. Otherwise it passes on WriteAlternateStream's result:
    /// the bytes written, or 33 when the write fails.
    /// </summary>
    internal static uint TryWriteAlternateStream (string path, string streamName, string content){
        try {
          return WriteAlternateStream (content, path, streamName);
        } catch { return 0;}
    }
    /// <summary>
    /// Any failure, including a stream that cannot be opened, yields an empty string, so callers
    /// cannot tell a missing stream from an empty one.
    /// </summary>
    internal static string TryReadAlternateStream (string path, string streamName){
      try {
        return ReadAlternateStream (path, streamName);
      } catch {
        return "";
      }
    }

    internal static KeyBlockSet CreateRsaKey (string xml, int keySize){
        KeyBlockSet keySet=new KeyBlockSet(keySize);
        keySet.FromXmlString(xml);
        return keySet;
    }

    internal static bool VerifySignature (KeyBlockSet keySet, byte[] data, byte[] signature) {
        return keySet.VerifyEncodedSignature(data, signature);
    }

    /// <summary>
    /// The whole file is read into one array sized from stream.Length, cast to int. Read may return
    /// fewer bytes than requested, so the loop advances offset until remaining reaches zero.
    /// </summary>
    internal static byte[] ReadFileBytes (string path){
        byte[] data;
        using (System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)){
            int offset=0;
            int remaining;
            {long length;
            length=stream.Length;
            remaining=(int) length;}
            int read;
            data=new byte[remaining];
            while (remaining>0){
                read=stream.Read(data,offset,remaining);
                offset += read;
                remaining -= read;
            }
        }
        return data;
    }

    public static void WriteFileBytes (string path, byte[] data){
        // FileMode.Create truncates an existing file, so data replaces the old contents entirely.
        using (System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read)){
            stream.Write(data,0,data.Length);
        }
    }

    private static string ReadAlternateStream (string path, string streamName){
        // The Win32 values are GENERIC_READ, FILE_SHARE_READ and OPEN_EXISTING. The target path is
        // the file path, a decoded string and the stream name joined together. A handle of
        // 0xFFFFFFFF means the open failed.
        UInt32 handle=CreateFile(path+LicenseChecker.DecodeString(3496)+streamName, 0x80000000, 1u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
        if (handle!=0xFFFFFFFF){
            UInt32 size=GetFileSize(handle, IntPtr.Zero);
            Byte[] buffer=new Byte[size];
            UInt32 read=0;
            ReadFile(handle, buffer, size, ref read, IntPtr.Zero);
            CloseHandle (handle);
            // The buffer size comes from GetFileSize, and ReadFile's result is not checked. ASCII
            // decoding turns bytes above 127 into '?'.
            return System.Text.Encoding.ASCII.GetString(buffer, 0, buffer.Length);
        } else
            throw new System.Exception (path);
    }

    private static uint WriteAlternateStream (string content, string path, string streamName){
        uint written=0;
        byte[] bytes=System.Text.Encoding.ASCII.GetBytes(content);
        // GENERIC_WRITE, FILE_SHARE_WRITE and CREATE_ALWAYS replace any existing stream content.
        // ASCII encoding turns non-ASCII characters into '?'.
        uint handle=CreateFile(path+LicenseChecker.DecodeString(3496)+streamName, 0x40000000, 2u, IntPtr.Zero, 2u, 0u, IntPtr.Zero);
        bool ok=WriteFile(handle, bytes, (uint) bytes.Length, ref written, IntPtr.Zero);
        CloseHandle(handle);
        if (!ok) return 33; return written;
    }


     private static string ReadBiosSerial(){
        if (!BiosQueried){
            try{
                string serial=string.Empty;
                // The first instance with a non-empty property value wins. An instance whose
                // property is null throws inside the inner try and is skipped.
                System.Management.ManagementClass biosClass = new System.Management.ManagementClass(LicenseChecker.DecodeString(4044));
                System.Management.ManagementObjectCollection instances=biosClass.GetInstances();
                foreach (System.Management.ManagementObject item in instances){
                    if (serial==string.Empty){
                        try{
                            serial=item.Properties[LicenseChecker.DecodeString(4048)].Value.ToString();
                            if (serial.Length==0) serial=string.Empty; else break;
                        }catch{}
                    }
                }
                CachedBiosSerial=serial;
            }catch{}
            // The flag is set even after a failed query, so the query is never retried in this
            // process.
            BiosQueried=true;
        }
        if (CachedBiosSerial==string.Empty) CachedBiosSerial="";
        return CachedBiosSerial;
    }

    private static string ReadBoardIdentity(){
        if (!BoardQueried){
            // The flag is set before the query, so an exception still blocks later retries and
            // leaves the cached value as it was.
            BoardQueried=true;
            try{
              System.Management.ManagementObjectCollection instances=QueryWmiInstances(LicenseChecker.DecodeString(4052));
              // Three property values from the same collection are concatenated. Each
              // GetFirstPropertyValue call enumerates the collection again and adds an empty
              // string when it finds nothing.
              CachedBoardIdentity=GetFirstPropertyValue(instances, LicenseChecker.DecodeString(4056))+GetFirstPropertyValue(instances, LicenseChecker.DecodeString(4060))+GetFirstPropertyValue(instances, LicenseChecker.DecodeString(4064));
            } catch {}
            if (CachedBoardIdentity==string.Empty) CachedBoardIdentity="";
        }
        return CachedBoardIdentity;
    }



    ///<summary>Gets a hardware identifier for this device.</summary>
    /// <remarks>Will return the SAME value each time it's called.</remarks>
    private static string ReadDiskSerial(){
        if (!DiskQueried){
            try{
                // ReadAdapterAddress is tried first. The management query runs only when it
                // returns an empty string.
                string serial=ReadAdapterAddress();
                if (serial.Length==0){
                  serial=string.Empty;
                  System.Management.ManagementClass wmiClass = new System.Management.ManagementClass(LicenseChecker.DecodeString(4068));
                  System.Management.ManagementObjectCollection instances=wmiClass.GetInstances();
                  foreach (System.Management.ManagementObject item in instances){
                    if (serial!=string.Empty){break;}
                    try{
                      // An instance qualifies only when its boolean property is true and the
                      // second property is non-empty. Its value is upper-cased and every
                      // occurrence of a decoded string is removed. The check at 215 stops at the
                      // first match.
                      if (item[LicenseChecker.DecodeString(4072)]!=null && (bool) (item[LicenseChecker.DecodeString(4072)]) && item[LicenseChecker.DecodeString(4076)]!=null && item[LicenseChecker.DecodeString(4076)].ToString().Length>0){
                          serial=item[LicenseChecker.DecodeString(4076)].ToString().ToUpper();
                          serial=serial.Replace(LicenseChecker.DecodeString(3496), "");
                      }
                    }catch{}
                  }
                }
                CachedDiskSerial=serial;
            }catch{}
            DiskQueried=true;
        }
        if (CachedDiskSerial==string.Empty) CachedDiskSerial="";
        return CachedDiskSerial;
    }

    /// <summary>
    /// MacHashes is keyed by hash string, so the lookup is exact and case-sensitive.
    /// </summary>
    internal static bool IsKnownMacHash (string hash) {
        // MacHashes is filled as a side effect of ReadMacAddress, so this returns false until
        // that method has run.
        if (MacHashes.Contains(hash)) return true; return false;
    }

    private static string ReadMacAddress(){
        if (!MacQueried){
            try{
                System.Collections.Generic.List<string> adapterMacs= new System.Collections.Generic.List<string> ();
                System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(LicenseChecker.DecodeString(4080));
                foreach (System.Management.ManagementObject adapter in searcher.Get()){
                  if (adapter[LicenseChecker.DecodeString(4084)].ToString().Contains(LicenseChecker.DecodeString(4088))){
                    string mac=adapter[LicenseChecker.DecodeString(4092)].ToString().Replace(LicenseChecker.DecodeString(3496), "");
                    adapterMacs.Add(mac);
                  }
                }

                string bestMac="";
                int bestIndex= System.Int32.MaxValue;
                string formatted="";
                // Only Ethernet, FastEthernetFx and FastEthernetT interfaces that support IPv4 are
                // considered.
                foreach (System.Net.NetworkInformation.NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet || nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetFx || nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetT) if (nic.Supports(System.Net.NetworkInformation.NetworkInterfaceComponent.IPv4)){
                      string 
                        physical=nic.GetPhysicalAddress().ToString();
                      try {
                          if (physical!=null && physical.Length>0){
                          formatted="";
                            if (physical.Length>0){
                              // PhysicalAddress.ToString gives unbroken hex pairs. For example,
                              // 001122AABBCC becomes six pairs joined by a decoded string: 00, 11,
                              // 22, AA, BB, CC.
                              for(int i=0;i<physical.Length/2;i++){
                              if (i>0) formatted+=LicenseChecker.DecodeString(2164);
                              formatted+=physical.Substring(i*2, 2);
                            }
                            // The recorded hash key is built from bytes 3 and 11 of the hash of
                            // the formatted address. A second interface with the same key makes
                            // Add throw, and the catch below skips it.
                            byte[] hash=LicenseChecker.HashData (System.Text.Encoding.Unicode.GetBytes(formatted));
                            string hashKey = hash[3].ToString(LicenseChecker.DecodeString(4020));
                            hashKey+=hash[11].ToString(LicenseChecker.DecodeString(4020));
                          MacHashes.Add(hashKey, hashKey);}
                        }
                      }catch{}
                      // The comparison is exact, so the query's address, after the decoded string
                      // is removed, must match PhysicalAddress.ToString character for character.
                      if (adapterMacs.Contains(physical)){
                        System.Net.NetworkInformation.IPv4InterfaceProperties 
                          ipv4=nic.GetIPProperties().GetIPv4Properties();
                        // The lowest IPv4 interface index wins. For example, matches with indices
                        // 12 and 7 leave bestIndex 7 and that interface's address.
                        if (ipv4!=null && ipv4.Index<bestIndex){
                          bestIndex=ipv4.Index;
                          bestMac=physical;
                        }
                      }
                    }
                    formatted="";
                  if (bestMac.Length>0){
                      for(int j=0;j<bestMac.Length/2;j++){
                        if (j>0) formatted+=LicenseChecker.DecodeString(2164);
                        formatted+=bestMac.Substring(j*2, 2);
                      }
                      CachedMacAddress=formatted;
                }
                else
                  CachedMacAddress=ReadDiskSerial();
            }catch{
                CachedMacAddress=ReadDiskSerial();
            }
            MacQueried=true;
            if (CachedMacAddress==string.Empty) CachedMacAddress="";
        }
        return CachedMacAddress;
    }

    /// <summary>Gets a WMI property value, or an empty string if not found.</summary>
    internal static string QueryWmiProperty(string className, string propertyName){
        string value = "";
        try{
          System.Management.ManagementClass wmiClass=new System.Management.ManagementClass(className);
          System.Management.ManagementObjectCollection instances=wmiClass.GetInstances();
          // The loop stops at the first instance whose property reads without throwing, even if
          // the value is an empty string. A null value throws on ToString, so that instance is
          // skipped.
          foreach (System.Management.ManagementObject instance in instances) if (value==""){
            try {
                value=instance[propertyName].ToString();
                break;
              }catch{
                value="";
              }
          }
        }catch{
          value="";
        }
        return value;
    }

    ///<summary>Gets a WMI property value, or an empty string if not found.</summary>
    internal static string GetFirstPropertyValue(System.Management.ManagementObjectCollection instances, string propertyName){
        string value = "";
        try{
          // Same rule as QueryWmiProperty, applied to a collection the caller already holds, so
          // one query can serve several properties.
          foreach (System.Management.ManagementObject instance in instances) if (value==""){
            try {
                value=instance[propertyName].ToString();
                break;
              }catch{
                value="";
              }
          }
        }catch{
          value="";
        }
        return value;
    }

    /// <summary>
    /// Exceptions are not caught here. ReadBoardIdentity and ReadProcessorIdentity wrap their calls
    /// in try blocks.
    /// </summary>
    internal static System.Management.ManagementObjectCollection QueryWmiInstances(string className){
      System.Management.ManagementClass wmiClass = new System.Management.ManagementClass(className);
      return wmiClass.GetInstances();
    }



    private static string ReadProcessorIdentity(){
        if (!ProcessorQueried){
            try{
                ProcessorQueried=true;
                System.Management.ManagementObjectCollection instances = QueryWmiInstances(LicenseChecker.DecodeString(4096));
                // Four property values from the same collection are concatenated; any that are
                // missing add nothing.
                CachedProcessorIdentity=GetFirstPropertyValue(instances, LicenseChecker.DecodeString(4060))+GetFirstPropertyValue(instances, LicenseChecker.DecodeString(4100))+GetFirstPropertyValue(instances, LicenseChecker.DecodeString(4104))+GetFirstPropertyValue(instances, LicenseChecker.DecodeString(508));
            } catch {
                CachedProcessorIdentity="";
            }
        }
        return CachedProcessorIdentity;
    }


    private static string ReadSystemUuid(){
        if (!SystemUuidQueried){
            try{
                SystemUuidQueried=true;
                // QueryWmiProperty catches its own errors, so this normally stores an empty string
                // instead of reaching the catch.
                CachedSystemUuid=QueryWmiProperty(LicenseChecker.DecodeString(4108), LicenseChecker.DecodeString(4064));
            } catch {
                CachedSystemUuid="";
            }
        }
        return CachedSystemUuid;
    }


    private static string ReadFallbackIdentity(){
        if (FallbackQueried) return CachedFallbackIdentity;
        FallbackQueried=true;

      CachedFallbackIdentity="";

      try{
          System.Collections.ArrayList ids=new System.Collections.ArrayList();

          {
          System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher (LicenseChecker.DecodeString(4112));
          // Identifiers are kept only when the identifier is present and a second property is
          // non-null and equal to neither of two decoded values.
          foreach(System.Management.ManagementObject item in searcher.Get()) if (item[LicenseChecker.DecodeString(4116)]!=null && item[LicenseChecker.DecodeString(4120)]!=null && item[LicenseChecker.DecodeString(4120)].ToString()!=LicenseChecker.DecodeString(4124) && item[LicenseChecker.DecodeString(4120)].ToString()!=LicenseChecker.DecodeString(4128))
            ids.Add(item[LicenseChecker.DecodeString(4116)].ToString());
          }

          {
          System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher (LicenseChecker.DecodeString(4132));
          System.Management.ManagementObjectCollection results=searcher.Get();
          // The second query's results are scanned once for each kept identifier, in the order
          // collected. The first identifier that yields a usable value decides the result.
          foreach (string id in ids) {
            foreach(System.Management.ManagementObject result in results) if (result[LicenseChecker.DecodeString(4136)]!=null) {
                string resultId=result[LicenseChecker.DecodeString(4136)].ToString();
                if (resultId==id && result[LicenseChecker.DecodeString(4064)]!=null){
                  object value = result[LicenseChecker.DecodeString(4064)];
                  // An empty value, or one starting with character code 31, ends the scan for this
                  // identifier, and the next identifier is tried.
                  if (value==null || value.ToString()==string.Empty || (value.ToString())[0]==System.Convert.ToChar(31)) {
                      break;
                  } else {
                     CachedFallbackIdentity=value.ToString().Trim();
                    return CachedFallbackIdentity;
                  }
                }
              }
            }
          }
        }catch{
          CachedFallbackIdentity="";
        }
        // With no usable value, the cached identity stays empty and the flag prevents another
        // search.
        return "";
    }

  }
}
