/*
 * Checks the wizard's configuration properties against a private EventAggregator. The tests cover
 * path validation messages, the folder dialog and what happens when it is cancelled, and the XML
 * export of checkbox, label and radio button values. They also check how a group filters its
 * properties and publishes row selection, and that a window's close command raises RequestClose. A
 * stub dialog stands in for the file system dialog service.
 */
using System.Xml.Linq;
using Microsoft.Practices.Prism.Events;
using Zenletia.XMapStudio.Infrastructure;
using Zenletia.XMapStudio.Infrastructure.Events;
using Zenletia.XMapStudio.Infrastructure.ViewModels;

namespace Wizard.Tests;

public class ConfigPropertyTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets a fresh aggregator with
    /// no leftover subscribers.
    /// </summary>
    readonly EventAggregator _events = new EventAggregator();

    [Theory]
    [InlineData("", "PathView_PathRequired")]
    [InlineData("out?dir", "PathView_PathInvalid")]
    [InlineData("/no/such/parent/out", "PathView_PathInvalid")]
    [InlineData(".", null)]
    public void PathPropertyReportsValidationError(string path, string key)
    {
        // No dialog is needed, because validation runs on the Value setter alone.
        var property = new PathConfigProperty(null, _events) { Value = path };
        // A null key marks a valid path; "." is the current directory, which always exists.
        var expected = key == null ? null : Messages.ResourceManager.GetString(key);
        // The column indexer for "Value" and the whole-object Error must report the same message.
        Assert.Equal(expected, property["Value"]);
        Assert.Equal(expected, property.Error);
        if (key != null)
            Assert.NotEmpty(expected);
    }

    [Fact]
    public void SelectPathKeepsValueWhenDialogIsCancelled()
    {
        var dialog = new Dialog { Answer = "/tmp/out" };
        var property = new PathConfigProperty(dialog, _events) { Value = "/src" };
        // The command opens the dialog at the current value "/src" and stores its answer.
        property.SelectPathCommand.Execute(null);
        Assert.Equal(("/src", "/tmp/out"), (dialog.StartedAt, property.Value));
        // A null answer stands for a cancelled dialog, and the earlier value must stay.
        dialog.Answer = null;
        property.SelectPath();
        Assert.Equal("/tmp/out", property.Value);
    }

    [Fact]
    public void CheckBoxPropertyExportsItsXml()
    {
        var property = new CheckBoxConfigProperty(_events) { IsChecked = true };
        var element = new XElement("Flag");
        property.ExportValue(element);
        // The bool is written through its ToString, so true becomes "True".
        Assert.Equal("<Flag>True</Flag>", element.ToString());
        // Parsing ignores case, so "false" clears the box.
        property.Value = "false";
        Assert.False(property.IsChecked);
    }

    [Theory]
    [InlineData("a %20 b", "a %2520 b")]
    [InlineData("50% 10 x", "50% 10 x")]
    public void ExportEscapesPercentSequences(string value, string exported)
    {
        var element = new XElement("Text");
        new LabelConfigProperty(_events) { Value = value }.ExportValue(element);
        Assert.Equal(exported, element.Value);
    }

    [Fact]
    public void RadioButtonValueComesFromCheckedOption()
    {
        var property = new RadioButtonConfigProperty(_events);
        var second = new RadioButtonConfigProperty.KeyAndValue { Key = "b", Value = 2 };
        property.Options.Add(new RadioButtonConfigProperty.KeyAndValue { Key = "a", Value = 1 });
        property.Options.Add(second);
        var changed = new List<string>();
        second.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
        // With no option checked, Value is empty, and exporting it replaces the element's old "x"
        // with "".
        Assert.Equal("", property.Value);
        var element = new XElement("mode", "x");
        property.ExportValue(element);
        Assert.Equal("", element.Value);
        // Checking an option raises exactly one change notification, for "Checked".
        second.Checked = true;
        Assert.Equal(new[] { "Checked" }, changed);
        var attribute = new XAttribute("mode", "");
        property.ExportValue(attribute);
        // The value is the checked option's Value turned into a string, and the same text is
        // written to an attribute.
        Assert.Equal(("2", "2"), (property.Value, attribute.Value));
    }

    [Fact]
    public void GroupKeepsItsPropertiesAndPublishesSelection()
    {
        var inGroup = new LabelConfigProperty(_events);
        var other = new LabelConfigProperty(_events) { Group = "Other" };
        // A group built with an empty name is named "General" and takes only properties without a
        // Group, so "other" is left out.
        var group = new ConfigPropertyGroup(_events, new List<ConfigProperty> { inGroup, other }, "");
        var selected = new List<ConfigProperty>();
        _events.GetEvent<DataGridRowSelectedEvent<ConfigProperty>>().Subscribe(selected.Add);
        group.SelectedItem = inGroup;
        Assert.Equal(new[] { inGroup }, group.Properties);
        Assert.Equal("General", group.Name);
        Assert.Equal(new[] { inGroup }, selected);
    }

    [Fact]
    public void WindowCloseCommandRequestsClose()
    {
        var window = new WindowViewModel();
        var requests = 0;
        window.RequestClose += () => requests++;
        window.CloseCommand.Execute(null);
        Assert.Equal(1, requests);
    }

    /// <summary>
    /// Records the folder the dialog was opened at and returns Answer as the chosen path; the other
    /// dialogs always return null.
    /// </summary>
    class Dialog : Zenletia.XMapStudio.Infrastructure.Services.IFileSystemDialogService
    {
        public string Answer, StartedAt;
        public string ChooseFolder(string path = null) { StartedAt = path; return Answer; }
        public string SaveFile(string extension, string filterName) => null;
        public string OpenFile(string extension, string filterName, string path = null) => null;
    }
}
