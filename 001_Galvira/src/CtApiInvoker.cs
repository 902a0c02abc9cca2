/*
 * Builds a dynamic P/Invoke proxy for the native module named by the caller, then calls its three
 * functions through reflection. The constructor checks the names and asserts reflection
 * permission. It then emits one in-memory type with three static Winapi, ANSI, PreserveSig methods
 * and keeps the finished type in mType. CT_init, CT_data and CT_close each assert unmanaged-code
 * permission, box their arguments into an object array and invoke a static method of mType by
 * name. When an entry-point name is null, the entry point is the method's own defined name.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;

internal sealed class CtApiInvoker
{
   /// <summary>
   /// Stays null until the constructor's CreateType call succeeds; every wrapper dereferences it.
   /// </summary>
   private Type mType = null;

   /// <summary>
   /// Defines a dynamic P/Invoke proxy for the CT-API functions of the given module.
   /// </summary>
   /// <param name="aModuleName">The native module that exports the CT-API functions.</param>
   /// <param name="aInitName">The entry point of CT_init, or null for the default.</param>
   /// <param name="aDataName">The entry point of CT_data, or null for the default.</param>
   /// <param name="aCloseName">The entry point of CT_close, or null for the default.</param>
   [SecuritySafeCritical()]
   public CtApiInvoker(String aModuleName, String aInitName, String aDataName, String aCloseName)
   {
      if (aModuleName == null)
      {
         throw new ArgumentNullException();
      }
      // A null entry-point name means "use the default", but an empty one is rejected, as is an
      // empty module name.
      if (aModuleName.Length == 0 ||
          (aInitName != null && aInitName.Length == 0) ||
          (aDataName != null && aDataName.Length == 0) ||
          (aCloseName != null && aCloseName.Length == 0))
      {
         throw new ArgumentOutOfRangeException();
      }

      ReflectionPermission lPerm = new ReflectionPermission(PermissionState.Unrestricted);
      AppDomain aDomain = System.AppDomain.CurrentDomain;
      AssemblyName aName = new AssemblyName();
      Type returnType;

      // The assertion lasts until the constructor returns, covering the whole dynamic-assembly
      // build below.
      lPerm.Assert();
      // The assembly name is taken from the module path with its separators replaced. For example,
      // on Windows "C:\lib\ct.dll" becomes "C_.lib.ct.dll".
      aName.Name = GetValidFileName(aModuleName);
      // Run access means the assembly can execute but cannot be saved to disk.
      AssemblyBuilder ab = aDomain.DefineDynamicAssembly(aName, AssemblyBuilderAccess.Run);
      ModuleBuilder mb = ab.DefineDynamicModule(ResourceStrings.zo(19369));
      TypeBuilder tb = mb.DefineType(ResourceStrings.zo(19386), TypeAttributes.Public);

      #region Define CT_init

      {
         Type[] paramTypes = {typeof(System.UInt16), 
                             typeof(System.UInt16)};
         returnType = typeof(System.SByte);
         MethodBuilder pmb = tb.DefinePInvokeMethod(ResourceStrings.zo(19412),
                                                  aModuleName,
             aInitName == null ? ResourceStrings.zo(19412) : aInitName, 
             MethodAttributes.Public | MethodAttributes.Static | 
               MethodAttributes.PinvokeImpl,
             CallingConventions.Standard,
             returnType,
             paramTypes,
             CallingConvention.Winapi, CharSet.Ansi);
         // PreserveSig passes the native signed-byte return code back unchanged instead of
         // translating it into an exception.
         pmb.SetImplementationFlags(MethodImplAttributes.PreserveSig);
      }
      #endregion

      #region Define CT_data

      {
         // Positions 2, 3 and 6 are resolved by type name at run time rather than with typeof.
         Type[] paramTypes = {typeof(System.UInt16),  
               Type.GetType(ResourceStrings.zo(19420)), 
               Type.GetType(ResourceStrings.zo(19420)),
               typeof(System.UInt16), 
               typeof(System.Byte[]), /* pCommand */
               Type.GetType(ResourceStrings.zo(19427)), 
               typeof(System.Byte[]) }; /* pResponse */

         returnType = typeof(System.SByte);
         MethodBuilder pmb = tb.DefinePInvokeMethod(ResourceStrings.zo(19440),
                                                  aModuleName,
             aDataName == null ? ResourceStrings.zo(19440) : aDataName, 
             MethodAttributes.Public | MethodAttributes.Static | 
               MethodAttributes.PinvokeImpl,
             CallingConventions.Standard,
             returnType,
             paramTypes,
             CallingConvention.Winapi, CharSet.Ansi);
         //Arguments 5 and 7 are the command and response buffers
         pmb.DefineParameter(5,ParameterAttributes.In, null);
         // DefineParameter positions are 1-based, with 0 being the return value, so 5 and 7 are
         // the command and response arrays.
         pmb.DefineParameter(7,ParameterAttributes.Out,null);
         
         pmb.SetImplementationFlags(MethodImplAttributes.PreserveSig);
      }
      #endregion

      #region Define CT_close

      {
         Type[] paramTypes = {typeof(System.UInt16)};
         returnType = typeof(System.SByte);
         MethodBuilder pmb = tb.DefinePInvokeMethod(ResourceStrings.zo(19448),
                                                  aModuleName,
             aCloseName == null ? ResourceStrings.zo(19448) : aCloseName, 
             MethodAttributes.Public | MethodAttributes.Static | 
               MethodAttributes.PinvokeImpl,
             CallingConventions.Standard,
             returnType,
             paramTypes,
             CallingConvention.Winapi, CharSet.Ansi);
         pmb.SetImplementationFlags(MethodImplAttributes.PreserveSig);
      }
      #endregion

      // Nothing native is loaded here, because P/Invoke binds on first call. A bad module or entry
      // name therefore shows up only when a wrapper first runs, wrapped by InvokeMember in a
      // TargetInvocationException.
      this.mType = tb.CreateType();
   }

   /// <summary>
   /// Length is preserved: each character maps to exactly one output character.
   /// </summary>
   private static string GetValidFileName(string aName)
   {
      System.Text.StringBuilder lCleanString =
         new System.Text.StringBuilder(aName.Length);
      for (int i = 0; i < aName.Length; i++)
      {
         char c = aName[i];

         if (c == Path.AltDirectorySeparatorChar)
         {
            lCleanString.Append('.');
         }
         else if (c == Path.DirectorySeparatorChar)
         {
            lCleanString.Append('.');
         }
         else if (c == Path.PathSeparator || c == Path.VolumeSeparatorChar)
         {
            lCleanString.Append('_');
         }
         else
         {
            lCleanString.Append(c);
         }
      }
      return lCleanString.ToString();
   }



   [SecuritySafeCritical()]
   public SByte CT_init(/*unsigned*/ UInt16 CTN, /*unsigned*/ UInt16 Pn)
   {
      SecurityPermission lPermission = new SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
      lPermission.Assert();
      Object[] args = new Object[2];
      args[0] = CTN;
      args[1] = Pn;
      
      // The return code is not checked here, so callers must interpret it.
      return (SByte) mType.InvokeMember(ResourceStrings.zo(18947),
                                        BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod,
                                        null, null, args);
   }

   [SecuritySafeCritical()]
   public SByte CT_data(/*unsigned*/ UInt16       ctn, 
                       ref Byte                dad,
                       ref Byte                sad, 
                       /*unsigned*/ UInt16       lc,
                          [In] Byte[]          cmd,
                       ref /*unsigned*/ UInt16 lr,
                          [Out] Byte[]         rsp)
   {
      SecurityPermission lPermission = new SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
      lPermission.Assert();
      // The array doubles as the channel for by-ref results, because reflection writes out-values
      // back into its slots.
      Object[] args = new Object[7];

      args[0] = ctn;
      args[1] = dad;
      args[2] = sad;
      args[3] = lc;
      args[4] = cmd;
      args[5] = lr;
      args[6] = rsp;

      Object result = mType.InvokeMember(ResourceStrings.zo(18955),
                                         BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod,
                                         null, null, args);
      // Boxing copied the values, so the updated dad, sad and lr must be read back from args.
      // Without this, the ref parameters would keep their input values. The rsp array needs no
      // copy-back because the array itself is passed.
      dad = (Byte)args[1];
      sad = (Byte)args[2];
      lr  = (UInt16)args[5];

      return (SByte) result;

   }

   [SecuritySafeCritical()]
   public SByte CT_close(/*unsigned*/ UInt16 CTN)
   {
      SecurityPermission lPermission = new SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
      lPermission.Assert();
      // CT_close takes only the terminal number, matching the one-parameter method defined in the
      // constructor.
      Object[] args = new Object[1] { CTN };
      return (SByte) mType.InvokeMember(ResourceStrings.zo(18963),
                                BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod,
                                null, null, args);
   }
}
