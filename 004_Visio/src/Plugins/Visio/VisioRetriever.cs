/*
 * Reports the document open in a running Visio instance to the application tracker, matching the
 * process by name. GetDocumentFromProcess asks GetActiveDocument for the current document and
 * keeps the answer for each window. When the COM server rejects the call as busy, it returns the
 * kept answer instead. GetActiveDocument reaches the document through late-bound calls whose
 * member names come from ResourceStrings. Each dynamic call site is built on first use and then
 * reused from CallSiteCache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.CSharp.RuntimeBinder;

namespace Plugins.Visio
{
    [DocumentRetreiver(DocumentCacheOption = (DocumentCacheOption)1)]
    public class VisioRetriever : DocumentRetreiverBase
    {
        /// <summary>
        /// COM HRESULT 0x8001010A (RPC_E_SERVERCALL_RETRYLATER), compared after casting ErrorCode
        /// to uint because the signed value is negative.
        /// </summary>
        private const uint ServerCallRetryLater = 2147549450u;

        /// <summary>
        /// Keyed by the window handle's string form. Entries are overwritten but never removed, and
        /// they may hold null when GetActiveDocument returned null.
        /// </summary>
        private readonly Dictionary<string, DocumentInfo> documentCache = new Dictionary<string, DocumentInfo>();

        protected override bool CheckForProcess(ApplicationInfo application)
        {
            return string.Equals(application.ProcessName, ResourceStrings.GetString(8207), (StringComparison)e.at(0));
        }

        /// <summary>
        /// Keeps the document read for each window; while Visio is too busy to answer, the one
        /// kept for the window is returned.
        /// </summary>
        protected override DocumentInfo GetDocumentFromProcess(ApplicationInfo application)
        {
            string handle = application.WindowHandle.ToString();
            try
            {
                DocumentInfo info = GetActiveDocument();
                // Any result, null included, replaces the kept entry, so a later busy reply
                // returns the latest answer for that window.
                documentCache[handle] = info;
                return info;
            }
            catch (COMException exception) when ((uint)exception.ErrorCode == ServerCallRetryLater)
            {
                // Gives null when this window never had a successful read. Other COM errors fail
                // the filter and propagate, leaving the kept entry unchanged.
                return documentCache.GetValueOrDefault(handle);
            }
        }

        private DocumentInfo GetActiveDocument()
        {
            object application = null;
            try
            {
                application = MarshalEx.GetActiveObject(ResourceStrings.GetString(8201));
                // Each step passes its target through a static member of
                // ReflectionDynamicWrapperExtension (named by resource 8232) and then reads a
                // member off the result. The second step starts from the document the first one
                // produced.
                object document = GetMember(ref CallSiteCache.ActiveObjectGetSite, 8247,
                    InvokeStatic(ref CallSiteCache.ActiveObjectInvokeSite, 8232, typeof(ReflectionDynamicWrapperExtension), application));
                object documentPath = GetMember(ref CallSiteCache.DocumentGetSite, 8227,
                    InvokeStatic(ref CallSiteCache.DocumentPropertySite, 8232, typeof(ReflectionDynamicWrapperExtension), document));
                // If the static string member named by resource 8410 returns true for the path,
                // the lookup ends with null.
                if (IsTrue(ref CallSiteCache.IsTrueSite,
                    InvokeStatic(ref CallSiteCache.PathCheckInvokeSite, 8410, typeof(string), documentPath)))
                {
                    return null;
                }
                DocumentInfo info = new DocumentInfo();
                // The group name is a static Path member applied to the path value. The name is
                // that same value converted to string as is.
                info.DocumentGroupName = ConvertToString(ref CallSiteCache.ConvertToStringSite,
                    InvokeStatic(ref CallSiteCache.PathInvokeSite, 8396, typeof(Path), documentPath));
                info.DocumentName = ConvertToString(ref CallSiteCache.ConvertNameSite, documentPath);
                info.DocumentType = ResourceStrings.GetString(8384);
                return info;
            }
            finally
            {
                // Skipped when GetActiveObject threw before assigning. Otherwise the object is
                // released on both the returning and the throwing paths.
                if (application != null)
                {
                    // Built inline as an Action with ResultDiscarded, because the call's result is
                    // not used.
                    if (CallSiteCache.ReleaseComObjectSite == null)
                    {
                        CallSiteCache.ReleaseComObjectSite = CallSite<Action<CallSite, Type, object>>.Create(
                            Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, ResourceStrings.GetString(8432), null, typeof(VisioRetriever), StaticCallArguments()));
                    }
                    CallSiteCache.ReleaseComObjectSite.Target(CallSiteCache.ReleaseComObjectSite, typeof(Marshal), application);
                }
            }
        }

        /// <summary>
        /// Flagging the first argument as a static type makes the binder call a static member of
        /// the passed Type rather than a member of the System.Type object. The second argument
        /// stays dynamic.
        /// </summary>
        private static CSharpArgumentInfo[] StaticCallArguments()
        {
            return new[]
            {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
            };
        }

        /// <summary>
        /// On first use this binds the site and stores it back through ref into its CallSiteCache
        /// field, so later calls skip binding.
        /// </summary>
        private static object InvokeStatic(ref CallSite<Func<CallSite, Type, object, object>> site, int nameId, Type type, object argument)
        {
            if (site == null)
            {
                site = CallSite<Func<CallSite, Type, object, object>>.Create(
                    Binder.InvokeMember(CSharpBinderFlags.None, ResourceStrings.GetString(nameId), null, typeof(VisioRetriever), StaticCallArguments()));
            }
            return site.Target(site, type, argument);
        }

        /// <summary>
        /// The member name is fixed when the site is created, so a given site always reads the same
        /// member.
        /// </summary>
        private static object GetMember(ref CallSite<Func<CallSite, object, object>> site, int nameId, object target)
        {
            if (site == null)
            {
                site = CallSite<Func<CallSite, object, object>>.Create(
                    Binder.GetMember(CSharpBinderFlags.None, ResourceStrings.GetString(nameId), typeof(VisioRetriever),
                        new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            }
            return site.Target(site, target);
        }

        /// <summary>
        /// Applies the IsTrue operator, the same test an if statement performs on a dynamic value.
        /// </summary>
        private static bool IsTrue(ref CallSite<Func<CallSite, object, bool>> site, object value)
        {
            if (site == null)
            {
                site = CallSite<Func<CallSite, object, bool>>.Create(
                    Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.IsTrue, typeof(VisioRetriever),
                        new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            }
            return site.Target(site, value);
        }

        /// <summary>
        /// Performs an implicit conversion; a value the binder cannot convert to string raises
        /// RuntimeBinderException.
        /// </summary>
        private static string ConvertToString(ref CallSite<Func<CallSite, object, string>> site, object value)
        {
            if (site == null)
            {
                site = CallSite<Func<CallSite, object, string>>.Create(
                    Binder.Convert(CSharpBinderFlags.None, typeof(string), typeof(VisioRetriever)));
            }
            return site.Target(site, value);
        }

        /// <summary>
        /// Static fields, so one bound site serves every VisioRetriever instance.
        /// </summary>
        private static class CallSiteCache
        {
            public static CallSite<Func<CallSite, Type, object, object>> ActiveObjectInvokeSite;
            public static CallSite<Func<CallSite, object, object>> ActiveObjectGetSite;
            public static CallSite<Func<CallSite, Type, object, object>> DocumentPropertySite;
            public static CallSite<Func<CallSite, object, object>> DocumentGetSite;
            public static CallSite<Func<CallSite, Type, object, object>> PathCheckInvokeSite;
            public static CallSite<Func<CallSite, object, bool>> IsTrueSite;
            public static CallSite<Func<CallSite, Type, object, object>> PathInvokeSite;
            public static CallSite<Func<CallSite, object, string>> ConvertToStringSite;
            public static CallSite<Func<CallSite, object, string>> ConvertNameSite;
            public static CallSite<Action<CallSite, Type, object>> ReleaseComObjectSite;
        }
    }
}
