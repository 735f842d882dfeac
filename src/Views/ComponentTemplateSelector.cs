/*
 * Builds one DataTemplate per entry of PluginUtils.componentToView when the selector is created,
 * keyed by component type, and SelectTemplate picks the one whose key is the item's exact runtime
 * type.
 */
using CalvaVo.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CalvaVo.Views
{
    public class ComponentTemplateSelector : DataTemplateSelector
    {
        private readonly Dictionary<Type, DataTemplate> ComponentToTemplate = PluginUtils.componentToView.ToDictionary(pair => pair.Key, pair =>
            {
                var template = new DataTemplate(pair.Key);
                template.VisualTree = new FrameworkElementFactory(pair.Value);
                return template;
            });

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Transform items get a template with no visual tree, so nothing is drawn for them.
            if (item is Transform)
            {
                return new DataTemplate();
            }
            // A type missing from the map, subclasses included, leaves template null, and null is
            // returned.
            ComponentToTemplate.TryGetValue(item.GetType(), out var template);
            return template;
        }
    }
}
