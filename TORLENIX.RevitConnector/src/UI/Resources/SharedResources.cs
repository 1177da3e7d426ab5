/*
 * Lets XAML attach resource dictionaries to an element by name through the MergedDictionaries
 * attached property, loading each dictionary once and reusing it while it is still alive. Setting
 * the property to a semicolon-separated list such as "Styles;Brushes" resolves every name and
 * appends the result to the element's merged dictionaries. Loaded dictionaries are held in a
 * static cache through weak references, so elements share one instance, and a dictionary is
 * reloaded only after it has been collected.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Win32;
using System.Windows;
using System.IO.Compression;

namespace TORLENIX.RevitConnector.UI.Resources
{
    public class SharedResources
    {
        public static readonly DependencyProperty MergedDictionariesProperty = DependencyProperty.RegisterAttached("MergedDictionaries", typeof(string), typeof(SharedResources), new FrameworkPropertyMetadata(null, OnMergedDictionariesChanged));
        private static Dictionary<string, WeakReference> sharedDictionaries = new Dictionary<string, WeakReference>();

        public static string GetMergedDictionaries(DependencyObject d)
        {
            return (string)d.GetValue(MergedDictionariesProperty);
        }

        public static void SetMergedDictionaries(DependencyObject d, string value)
        {
            d.SetValue(MergedDictionariesProperty, value);
        }

        /// <summary>
        /// Only a new non-empty value does anything, and dictionaries merged for an earlier value
        /// stay in place. Objects that are neither FrameworkElement nor FrameworkContentElement are
        /// ignored.
        /// </summary>
        private static void OnMergedDictionariesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            string str = e.NewValue as string;
            if (string.IsNullOrEmpty(str))
            {
                return;
            }

            string[] names = str.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string name in names)
            {
                ResourceDictionary? resourceDictionary = GetResourceDictionary(name);
                if (resourceDictionary != null)
                {
                    if (d is FrameworkElement)
                    {
                        (d as FrameworkElement).Resources.MergedDictionaries.Add(resourceDictionary);
                    }
                    else if (d is FrameworkContentElement)
                    {
                        (d as FrameworkContentElement).Resources.MergedDictionaries.Add(resourceDictionary);
                    }
                }
            }
        }

        private static ResourceDictionary? GetResourceDictionary(string dictionaryName)
        {
            ResourceDictionary? resourceDictionary = null;
            if (sharedDictionaries.ContainsKey(dictionaryName))
            {
                try
                {
                    resourceDictionary = sharedDictionaries[dictionaryName].Target as ResourceDictionary;
                }
                catch (InvalidCastException)
                {
                    resourceDictionary = null;
                }
            }

            // The name resolves to a XAML file under UI/Resources in this assembly, addressed by
            // the assembly's short name. For an assembly file named X.dll and the name Styles, the
            // relative URI is X;component/UI/Resources/Styles.xaml.
            if (resourceDictionary == null)
            {
                string dllName = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().ManifestModule.Name);
                Uri uriPath = new Uri(dllName + ";component/UI/Resources/" + dictionaryName + ".xaml", UriKind.Relative);
                resourceDictionary = Application.LoadComponent(uriPath) as ResourceDictionary;
                // Storing a new weak reference replaces any entry whose target was collected.
                sharedDictionaries[dictionaryName] = new WeakReference(resourceDictionary);
            }

            return resourceDictionary;
        }
    }    
}
