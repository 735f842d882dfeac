/*
 * Maps string identifiers onto plugin types, component instances and view types, and decides
 * whether a component's menu entry is usable. There are two name sets: component identifiers such
 * as UnityLink and plugin names such as Unity. MenuEnabled bridges them by looking up the plugin
 * by its plugin name and checking that its native instance handle is non-zero. Unknown names give
 * null or false instead of throwing.
 */
using CalvaVo.Components;
using CalvaVo.DllImports;
using CalvaVo.Views;
using System;
using System.Collections.Generic;

namespace CalvaVo
{
    static class PluginUtils
    {
        /// <summary>
        /// The seven component identifiers; each has a case in both ComponentFactory and
        /// MenuEnabled.
        /// </summary>
        public static string[] MenuItemList = new string[] { "LiveLink", "UnityLink", "MobuLink", "WarudoLink", "WebRTCLink", "Recorder", "Lipsync" };

        /// <summary>
        /// Takes plugin names, not component identifiers. FBX, BVH and glTF have a plugin type but
        /// no component, and Recorder has a component but no plugin here. Matching is exact and
        /// case-sensitive, and null falls to the default case.
        /// </summary>
        public static Type NameToPluginType(string name)
        {
            switch (name)
            {
                case "LiveLink":
                    return typeof(LiveLinkPlugin);
                case "Unity":
                    return typeof(UnityPlugin);
                case "MotionBuilder":
                    return typeof(MobuPlugin);
                case "FBX":
                    return typeof(FbxPlugin);
                case "BVH":
                    return typeof(BvhPlugin);
                case "glTF":
                    return typeof(GltfPlugin);
                case "Warudo":
                    return typeof(WarudoPlugin);
                case "Lipsync":
                    return typeof(LipsyncPlugin);
                case "WebRTC":
                    return typeof(WebRTCPlugin);
                default:
                    return null; // Return null if type is not found
            }
        }

        /// <summary>
        /// Builds a new component bound to owner on every call; WebRTCLink creates the WebRTC type.
        /// </summary>
        public static Component ComponentFactory(string name, SceneEntity owner)
        {
            switch (name)
            {
                case "LiveLink":
                    return new LiveLink(owner);
                case "UnityLink":
                    return new UnityLink(owner);
                case "MobuLink":
                    return new MobuLink(owner);
                case "Recorder":
                    return new Recorder(owner);
                case "WarudoLink":
                    return new WarudoLink(owner);
                case "Lipsync":
                    return new Lipsync(owner);
                case "WebRTCLink":
                    return new WebRTC(owner);

                default:
                    return null;
            }
        }

        /// <summary>
        /// Recorder is always enabled because it has no plugin to check. For the others, a missing
        /// project, a missing plugin or a zero pluginInstance all give false.
        /// </summary>
        public static bool MenuEnabled(string menuItemIdentifier)
        {
            switch (menuItemIdentifier)
            {
                case "LiveLink":
                    return (Project.Instance?.GetPlugin("LiveLink")?.pluginInstance ?? IntPtr.Zero) != IntPtr.Zero;
                case "UnityLink":
                    return (Project.Instance?.GetPlugin("Unity")?.pluginInstance ?? IntPtr.Zero) != IntPtr.Zero;
                case "MobuLink":
                    return (Project.Instance?.GetPlugin("MotionBuilder")?.pluginInstance ?? IntPtr.Zero) != IntPtr.Zero;
                case "WarudoLink":
                    return (Project.Instance?.GetPlugin("Warudo")?.pluginInstance ?? IntPtr.Zero) != IntPtr.Zero;
                case "WebRTCLink":
                    return (Project.Instance?.GetPlugin("WebRTC")?.pluginInstance ?? IntPtr.Zero) != IntPtr.Zero;
                case "Recorder":
                    return true;
                case "Lipsync":
                    return (Project.Instance?.GetPlugin("Lipsync")?.pluginInstance ?? IntPtr.Zero) != IntPtr.Zero;

                default:
                    return false;
            }
        }

        /// <summary>
        /// The three remote-application links share RPLinkView, and Actor has a view even though
        /// ComponentFactory has no case for it.
        /// </summary>
        public static readonly IReadOnlyDictionary<Type, Type> componentToView = new Dictionary<Type, Type>
        {
            { typeof(Actor), typeof(ActorView) },
            { typeof(LiveLink), typeof(LiveLinkView) },
            { typeof(UnityLink), typeof(RPLinkView) },
            { typeof(MobuLink),  typeof(RPLinkView)},
            { typeof(WarudoLink), typeof(RPLinkView)},
            { typeof(WebRTC), typeof(WebRTCView) },
            { typeof(Recorder), typeof(RecorderView) },
            { typeof(Lipsync), typeof(LipsyncView) },
        };
        /// <summary>
        /// Returns null for any component type without an entry in the table above.
        /// </summary>
        public static Type ComponentToView(Type type)
        {
            if (!componentToView.TryGetValue(type, out Type viewType))
                return null;

            return viewType;

        }
    }
}
