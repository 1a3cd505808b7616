/*
 * Builds a base64-encoded XML licence request that describes the running application and the
 * certificates its files are signed with. isAuthorized copies the entry executable to a scratch
 * file and passes it to getX509Certificate. getCertificateKey reads that file's signing
 * certificate, and the result is wrapped in a ProductInfo. When requestType is 0,
 * getAllReferencedAssemblyInfo adds one component for each referenced "selretec" DLL beside the
 * executable, and the object is then serialized through Serialization.XMLSerialize. All state is
 * static and shared between calls (exePath, productObj, requestType and the sb log), so concurrent
 * calls would overwrite each other's data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using Selretec.Validator.Helper;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace Selretec.Validator
{
    public class classValidator
    {
        #region Variables
        public static List<ProductInfo> productObjList = new List<ProductInfo>();
        public static ProductInfo productObj;
        /// <summary>
        /// Set by each isAuthorized overload before getX509Certificate runs;
        /// getAllReferencedAssemblyInfo uses it to find the folder holding the referenced DLLs.
        /// </summary>
        public static string exePath = string.Empty;
        /// <summary>
        /// Evaluated once, when the type is first used, from the entry assembly; these two values
        /// become ProjectName and ProjectVersion of every request.
        /// </summary>
        public static string projectName = Assembly.GetEntryAssembly().GetName().Name;
        public static string projectVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;
        public static int requestType = 0;     // 0= offline request, 1= online request
        /// <summary>
        /// Diagnostic trace that grows with every call, since nothing in this class clears it;
        /// computeHashKey declares its own local sb, which hides this one.
        /// </summary>
        public static StringBuilder sb = new StringBuilder();
        #endregion
        #region Methods
        /// <summary>
        ///     This method checks whether the calling application is authentic or not.
        ///     Flow - 
        ///             1. This extracts the Publisher key information for all the referenced assemblies 
        ///                and stores it into x509 certificate
        ///             2. It also creates a product key for each referenced assemblies using X509Certificate.
        /// </summary>
        /// <returns> It returns the xml string. It needs to be sent to the licenser to check the validity of the conductor. </returns>
        public static string isAuthorized()
        {
            string xmlRequest = string.Empty, strTempPath = string.Empty;

            exePath = Assembly.GetEntryAssembly().Location;                                     // Current execution path
            // The parameterless overload uses the system temp folder, and it never sets
            // requestType, so it reuses whatever value an earlier isAuthorized(int) call left.
            strTempPath = System.IO.Path.GetTempPath() + "bioApp.exe";                                   // Copy the program to the temporary path
            // File.Copy without the overwrite flag throws if the target exists, so any stale copy
            // is removed first; exceptions from Copy itself are not caught here and reach the
            // caller.
            deleteIfExist(strTempPath);
            System.IO.File.Copy(exePath, strTempPath);

            // Returns an empty string when the copy is unsigned, its certificate has expired or
            // building the request fails; the scratch copy is deleted afterwards either way.
            xmlRequest = getX509Certificate(strTempPath);
            deleteIfExist(strTempPath);
            return xmlRequest;
        }

        public static object isAuthorized(int type)
        {
            // The type is kept in the static field so getX509Certificate can decide whether to add
            // referenced assemblies (0) or send the executable alone.
            requestType = type;
            string xmlRequest = string.Empty, strTempPath = string.Empty;

            exePath = Assembly.GetEntryAssembly().Location;                                     // Current execution path
            // This overload puts the scratch copy in the executable's own folder rather than the
            // temp folder, so that folder must be writable.
            strTempPath = System.IO.Path.GetDirectoryName(exePath) + @"\bioApp.exe";                                   // Copy the program to its own folder
            deleteIfExist(strTempPath);
            System.IO.File.Copy(exePath, strTempPath);

            xmlRequest = getX509Certificate(strTempPath);
            deleteIfExist(strTempPath);
            sb.Append("\nFinally returning from ValidatorDLL.");
            return xmlRequest;
        }
        /// <summary>
        ///     This temp bioApp.Exe helps us to create and serialize the required xml string for license validation.
        /// </summary>
        /// <param name="strTempPath"></param>
        private static void deleteIfExist(string strTempPath)
        {
            // Any failure to delete is swallowed, so a locked leftover file only shows up later as
            // an exception from File.Copy.
            try
            {
                if (System.IO.File.Exists(strTempPath))
                {
                    System.IO.File.Delete(strTempPath);
                }
            }
            catch (Exception)
            {
            }
        }

        private static string getX509Certificate(string strTempPath)
        {
            string tempKeyXML = string.Empty;
            string tempKey = string.Empty;
            try
            {
                FileVersionInfo fileInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(strTempPath);
                // An empty key means the file had no readable signature or an expired certificate,
                // and in that case no ProductInfo is built and an empty string is returned.
                tempKey = getCertificateKey(strTempPath);

                if (tempKey != "")
                {
                    // productObj is replaced on every call, so components from earlier requests
                    // never carry over.
                    productObj = new ProductInfo();
                    productObj.Components = new List<ComponentInfo>();
                    productObj.ProjectName = projectName;
                    productObj.ProjectVersion = projectVersion;
                    productObj.Components.Add(
                        new ComponentInfo()
                        {
                            ComponentTypeID = 1,            // Executing Assembly
                            ProductKey = tempKey,
                            ProductName = fileInfo.ProductName,
                            ProductVersion = fileInfo.ProductVersion.ToString()
                        });
                    sb.Append("\n\nnProjectName" + productObj.ProjectName);
                    sb.Append("\n\nProjectVersion" + productObj.ProjectVersion);
                    sb.Append("\n\nProductKey" + tempKey);
                    // Only when requestType is 0 are the referenced assemblies added, and if
                    // enumerating them throws, the whole request is abandoned and an empty string
                    // is returned.
                    if (requestType == 0)
                    {
                        if (!getAllReferencedAssemblyInfo(strTempPath))
                            return string.Empty;
                    }

                    // XMLSerialize returns an empty builder if serialization fails, and that would
                    // give an empty base64 string here.
                    StringBuilder strReturn = Serialization.XMLSerialize(productObj);
                    sb.Append("\n\nSelretec.Validator.Helper.Serialization.XMLSerialize:" + strReturn);
                    // Encoding.ASCII replaces any non-ASCII character in the XML with '?' before
                    // the bytes are base64-encoded.
                    byte[] _bytes = Encoding.ASCII.GetBytes(strReturn.ToString());
                    tempKeyXML = System.Convert.ToBase64String(_bytes);   // finally having, base64 encoded xml request.
                    sb.Append("\nBase64 xml request:" + tempKeyXML); 
                }
            }
            catch (Exception ex)
            {
                // Any exception in this method, such as a null ProductVersion on the file, is
                // logged and yields an empty request.
                Console.WriteLine(ex);
                sb.Append("Exception Error: getX509Certificate() " + ex);
                return string.Empty;
            }
            return tempKeyXML;

        }

        /// <summary>
        /// This function will help us in creating product key for all the referenced measurement 
        /// assemblies of the main execution path.
        /// </summary>
        /// <param name="executablePath">
        ///     New bioApp(Calling Application)
        /// </param>
        /// <returns></returns>
        private static bool getAllReferencedAssemblyInfo(string executablePath)
        {
            String path = string.Empty;
            String tempKey = string.Empty;
            try
            {
                path = System.IO.Path.GetDirectoryName(executablePath);
                // The references are read from the running entry assembly rather than from the
                // scratch copy, and each matching DLL is looked for next to exePath.
                Assembly assm = Assembly.GetEntryAssembly();
                AssemblyName[] referencedAssemblyList = assm.GetReferencedAssemblies();

                foreach (AssemblyName assemblyName in referencedAssemblyList)
                {
                    // The name test ignores case, so a name such as "Selretec.Core" matches but
                    // "System.Xml" does not.
                    if (assemblyName.Name.ToLower().Contains("selretec"))
                    {
                        String fileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(exePath), assemblyName.Name + ".dll");
                        if (System.IO.File.Exists(fileName))
                        {
                            tempKey = getCertificateKey(fileName);
                            // Unsigned or expired DLLs are skipped without failing the request, so
                            // the result can list fewer components than matched.
                            if (tempKey != "")
                                productObj.Components.Add(
                                    new ComponentInfo()
                                    {
                                        ComponentTypeID = 2,            // Referenced Assemblies
                                        ProductKey = tempKey,
                                        ProductName = assemblyName.Name,
                                        ProductVersion = Convert.ToString(assemblyName.Version.Major)
                                                        + "." + Convert.ToString(assemblyName.Version.Minor)
                                                        + (assemblyName.Version.Build > 0 ? "." + Convert.ToString(assemblyName.Version.Build) : "").Trim()
                                                        + (assemblyName.Version.Revision > 0 ? "." + Convert.ToString(assemblyName.Version.Revision) : "").Trim()
                                    });
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return false;
            }
        }

        /// <summary>
        /// Hashes the whole file with SHA-1, writes the 20 bytes as 40 uppercase hex characters and
        /// then base64-encodes their UTF-8 bytes, giving a 56-character string; if anything fails,
        /// the result is empty.
        /// </summary>
        private static string computeHashKey(string filePath)
        {
            string strEncodedHashValue = string.Empty;
            try
            {
                byte[] dllhash = System.IO.File.ReadAllBytes(filePath);

                using (SHA1Managed sha1 = new SHA1Managed())
                {
                    var hash = sha1.ComputeHash(dllhash);
                    var sb = new StringBuilder(2 * hash.Length);
                    foreach (byte b in hash)
                    {
                        sb.AppendFormat("{0:X2}", b);
                    }
                    byte[] _bytesHashValue = Encoding.UTF8.GetBytes(sb.ToString());
                    strEncodedHashValue = Convert.ToBase64String(_bytesHashValue);
                }
            }
            catch (Exception)
            {
            }
            return strEncodedHashValue;
        }

        /// <summary>
        ///     This function helps to check all the Conductor Executing Path and assemblies signed key with licensor.
        ///     It's checking whether instrument has permission to operate it or not.
        /// </summary>
        /// <param name="strTempPath"></param>
        /// <returns></returns>
        private static string getCertificateKey(string strTempPath)
        {
            string tempKey = string.Empty;
            try
            {
                sb.Append("\nIn validator DLL, getCertificateKey() function with path: " + strTempPath);
                // CreateFromSignedFile throws for a file with no Authenticode signature, and the
                // catch below then leaves the key empty.
                X509Certificate certificate509 = X509Certificate.CreateFromSignedFile(strTempPath);

                if (certificate509 != null)
                {
                    sb.Append("\nX509Certificate is exist with file.");
                    Console.WriteLine("Assembly is signed");
                    // The expiry text is parsed with the current culture's date rules, and a parse
                    // failure also ends in the catch and gives an empty key.
                    var date1 = Convert.ToDateTime(certificate509.GetExpirationDateString());

                    sb.Append("\n Expiry date for certificate is:" + date1);
                    Console.WriteLine("Expiry date: {0}", date1);

                    // Expiry is compared with the local clock, so a certificate is treated as
                    // expired from the moment its expiration time has passed.
                    if (DateTime.Now > date1)
                    {
                        sb.Append("\nLicense is expired.");
                        return string.Empty;
                    }
                    sb.Append("\nLicense is valid");
                    // Only the certificate object is exported and base64-encoded; this string
                    // becomes the component's ProductKey.
                    var _bytes = certificate509.Export(X509ContentType.Pfx);
                    tempKey = Convert.ToBase64String(_bytes, 0, _bytes.Length);
                    sb.Append("\n\n Certificate data string " + tempKey.ToString());
                }
            }
            catch (Exception ex)
            {
                sb.Append("\nError occured in Validator DLL getCertificateKey(): "+ex);
            }
            return tempKey;
        }
        #endregion
    }

    public class ProductInfo
    {
        public string ProjectName { get; set; }
        public string ProjectVersion { get; set; }
        public List<ComponentInfo> Components { get; set; }
    }


    public class ComponentInfo
    {
        public int ComponentTypeID { get; set; }
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
        public string ProductKey { get; set; }

    }
}
