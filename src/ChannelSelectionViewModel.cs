/*
 * Builds the list of release channels from an embedded JSON resource and tracks which one the user
 * has chosen. Load turns each entry into a ChannelDefinitionViewModel whose description is a
 * FlowDocument built from XAML. It puts the entry flagged isDefault in SelectedChannel and every
 * other entry in OtherChannels. Select then swaps a channel from OtherChannels into
 * SelectedChannel, so Load must run first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Documents;
using System.Xaml;
using System.Xml.Linq;
using Windows.Data.Json;

namespace CommunityInstaller
{
    public class ChannelSelectionViewModel : BindableBase
    {
        private ChannelDefinitionViewModel _selectedChannel;

        private readonly ObservableCollection<ChannelDefinitionViewModel> _otherChannels =
            new ObservableCollection<ChannelDefinitionViewModel>();

        public ChannelDefinitionViewModel SelectedChannel
        {
            get => _selectedChannel;
            set
            {
                _selectedChannel = value;
                OnPropertyChanged(nameof(SelectedChannel));
            }
        }

        public ObservableCollection<ChannelDefinitionViewModel> OtherChannels => _otherChannels;

        /// <summary>
        /// Walks the logical tree depth-first, yielding each child before its own descendants; Load
        /// uses it to reach hyperlinks nested inside paragraphs.
        /// </summary>
        public static IEnumerable<DependencyObject> GetVisuals(DependencyObject root)
        {
            foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            {
                yield return child;
                foreach (var descendant in GetVisuals(child))
                    yield return descendant;
            }
        }

        /// <summary>
        /// Loads in channels from our JSON file.
        /// </summary>
        public void Load()
        {
            // When this resource is absent, Load returns without adding anything and
            // SelectedChannel stays null.
            var jsonFilename = "CommunityInstaller.channels.json";

            if (Assembly.GetExecutingAssembly().GetManifestResourceNames().Contains(jsonFilename))
            {
                using (var reader = new StreamReader(
                    Assembly.GetExecutingAssembly().GetManifestResourceStream(jsonFilename)
                ))
                {
                    var rootArray = JsonArray.Parse(reader.ReadToEnd());

                    foreach (var jel in rootArray)
                    {
                        var jobj = jel.GetObject();

                        // name, longName and url have no fallback and must be present; the other
                        // keys take defaults when missing.
                        var name = jobj.GetNamedString("name");

                        var longName = jobj.GetNamedString("longName");

                        var description = jobj.GetNamedString("description", longName);

                        var preferMsi = jobj.GetNamedBoolean("preferMsi", false);

                        // Without xamlDescription, the plain description is wrapped as a Section
                        // holding one Paragraph in the WPF presentation namespace, e.g. "Stable"
                        // becomes <Section xmlns=...><Paragraph>Stable</Paragraph></Section>;
                        // XElement escapes the text so it stays literal.
                        var xamlDescription =
                            jobj.GetNamedString("xamlDescription",
                                new XElement(
                                    XName.Get("Section", "http://schemas.microsoft.com/winfx/2006/xaml/presentation"),
                                    new XElement(XName.Get("Paragraph",
                                            "http://schemas.microsoft.com/winfx/2006/xaml/presentation"),
                                        description)).ToString());

                        // The XAML root must be a Section, since sec is dereferenced below.
                        var sec = XamlServices.Parse(xamlDescription) as Section;

                        // Now, convert it from a section to the flow document we want.

                        var fd = new FlowDocument();

                        // The loop relies on each Add reparenting the first block from sec into
                        // fd, which shrinks sec.Blocks, ends the loop and keeps block order.
                        while (sec.Blocks.Count > 0)
                            fd.Blocks.Add(sec.Blocks.FirstBlock); // Moving the child element

                        // Done after the move so the search covers fd; clearing the local
                        // Foreground lets the inherited or styled colour show.
                        foreach (var hyperlink in GetVisuals(fd).OfType<Hyperlink>())
                        {
                            hyperlink.ClearValue(TextElement.ForegroundProperty);
                            hyperlink.Click += (s, a) =>
                            {
                                var href = ((Hyperlink) s).NavigateUri;
                                Process.Start(href.ToString());
                            };
                        }

                        var isDefaultChannel = jobj.GetNamedBoolean("isDefault", false);

                        var url = jobj.GetNamedString("url");

                        var def = new ChannelDefinitionViewModel
                        {
                            Description = fd,
                            LongName = longName,
                            Name = name,
                            Url = url,
                            PreferMsi = preferMsi
                        };

                        // If several entries set isDefault, the last one wins and earlier defaults
                        // end up in neither list.
                        if (isDefaultChannel)
                            SelectedChannel = def;
                        else
                            OtherChannels.Add(def);
                    }
                }
            }
        }

        /// <summary>
        /// Swaps channel into SelectedChannel: with A selected and others [B, C], Select(C) leaves
        /// C selected and others [A, B]. Does nothing while no channel is selected.
        /// </summary>
        public void Select(ChannelDefinitionViewModel channel)
        {
            // Ignore duplicates
            if (channel == null || channel == SelectedChannel)
                return;

            if (SelectedChannel != null)
            {
                OtherChannels.Insert(0, SelectedChannel);

                SelectedChannel = channel;
                OtherChannels.Remove(channel);
            }
        }
    }
}
