/*
 * Builds XAML text for data-grid cell, header, button and image templates, and splices caller
 * values in through string interpolation. Methods that return a string leave the parsing to the
 * caller. The other methods pass their text to CreateDataTemplate, which parses it with XamlReader
 * into a new DataTemplate on every call. In the interpolated strings, doubled braces become single
 * literal braces, so "{{Binding}}" reaches the parser as a markup extension. Caller values are
 * inserted without XML escaping, so paths, URIs and color names must not contain quotes,
 * ampersands or angle brackets.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using BrivoLin.Converters;
using TORLENIX.RevitConnector.UI.Resources;
using System.Windows.Controls;
using System.Globalization;

namespace TORLENIX.RevitConnector.UI.Utility
{
    public class DataGridDataTemplates
    {
        /// <summary>
        /// Returns template text for a read-only combo box over the row's views collection at the
        /// given position; index 2 produces the path views[2]. The item template is a
        /// DynamicResource named viewTemplate, so it is looked up in the resources in scope when
        /// the template is applied, not when the text is parsed.
        /// </summary>
        public static string CreateComboBox(int index)
        {
            // The two-way binding with a PropertyChanged trigger, together with
            // IsSynchronizedWithCurrentItem, ties the combo box selection to the current item of
            // the collection view. The recycling virtualizing panel reuses item containers when
            // the list scrolls.
            string XAMLString = $@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                                                      xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
                                    <ComboBox ItemsSource=""{{Binding views[{index}], UpdateSourceTrigger=PropertyChanged, Mode=TwoWay}}""
                                              ItemTemplate=""{{DynamicResource viewTemplate}}""
                                              IsSynchronizedWithCurrentItem=""True""                    
                                              IsReadOnly =""True""
                                              Height=""20"">
                                        <ComboBox.ItemsPanel>
                                            <ItemsPanelTemplate>
                                                <VirtualizingStackPanel VirtualizationMode = ""Recycling""/>
                                            </ItemsPanelTemplate >
                                        </ComboBox.ItemsPanel >
                                    </ComboBox>
                              </DataTemplate>";

            return XAMLString;
        }
        /// <summary>
        /// Returns template text for a fixed image whose visibility follows a boolean property at
        /// visibilitySource. The converter is declared with NonVisibleValue Collapsed, so a false
        /// value removes the image from layout instead of leaving an empty gap. imageSource is
        /// written straight into the Source attribute, so it has to be a URI the XAML parser can
        /// turn into an image, such as a pack URI.
        /// </summary>
        public static string CreateCustomImageTemplate(string visibilitySource, string imageSource)
        {
            string XAMLString = $@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                                                      xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
                                                      xmlns:myConv=""clr-namespace:BrivoLin.Converters;assembly=BrivoLin.2025.2.2.2"">
                                          <DataTemplate.Resources>
                                              <myConv:BooleanToVisibility NonVisibleValue=""Collapsed"" x:Key=""boolToVisibilityConverter""/>
                                          </DataTemplate.Resources>
                                              <Image Visibility=""{{Binding Path={visibilitySource}, Converter = {{StaticResource boolToVisibilityConverter}}}}"" 
                                                     Source=""{imageSource}""
                                                     Stretch = ""None""/>                  
                                        </DataTemplate>";

            return XAMLString;
        }
        /// <summary>
        /// Returns template text for an image that picks its picture from two boolean properties:
        /// it shows imageSource1 when conditionSource1 is true and imageSource2 when
        /// conditionSource2 is true. If both are true, the later trigger wins and imageSource2 is
        /// shown. If neither is true, no Source is set and the cell stays empty.
        /// </summary>
        public static string CreateSelectableImageTemplate(string conditionSource1, string imageSource1, string conditionSource2, string imageSource2)
        {
            string XAMLString = $@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                                                      xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
                                                      xmlns:myConv=""clr-namespace:BrivoLin.Converters;assembly=BrivoLin.2025.2.2.2"">
                                          <DataTemplate.Resources>
                                              <myConv:BooleanToVisibility NonVisibleValue=""Collapsed"" x:Key=""boolToVisibilityConverter""/>
                                          </DataTemplate.Resources>                                        
   			                                                          <Image>
                                          <Image.Style>
                                              <Style TargetType = ""{{x:Type Image}}"">
                                                  <Style.Triggers>
                                                    <DataTrigger Binding = ""{{Binding Path={conditionSource1}}}"" Value = ""true"">
                                                      <Setter Property = ""Source"" Value = ""{imageSource1}""/>
                                                    </DataTrigger>
                                                    <DataTrigger Binding = ""{{Binding Path={conditionSource2}}}"" Value = ""true"">
                                                      <Setter Property = ""Source"" Value = ""{imageSource2}""/>
                                                    </DataTrigger>
                                                  </Style.Triggers>
                                              </Style>
                                          </Image.Style>
                                        </Image>
                                    </DataTemplate>";

            return XAMLString;
        }
        /// <summary>
        /// Parses a header template that shows the header content as plain text through a binding
        /// with an empty path.
        /// </summary>
        public static DataTemplate CreateDataGridColumnHeaderTemplate()
        {
            string XAMLString = $@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                                                      xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
                                        <TextBlock Text=""{{Binding}}""/>
                                  </DataTemplate>";

            return CreateDataTemplate(XAMLString);
        }
        /// <summary>
        /// Returns template text for a button whose command is found by walking up to the enclosing
        /// DataGrid and reading newRowCmd from that grid's DataContext, so the command comes from
        /// the grid's data rather than from the row item. The row item itself is passed as the
        /// CommandParameter.
        /// </summary>
        public static string CreateAddButton()
        {
            string XAMLString = $@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                                                      xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
                                        <Button Command=""{{Binding DataContext.newRowCmd, RelativeSource={{RelativeSource FindAncestor, AncestorType={{x:Type DataGrid}}}}}}""
                                                CommandParameter=""{{Binding}}"" Height=""20"">                                         
                                        <Image Source=""pack://application:,,,/TORLENIX.RevitConnector;component/UI/Images/create_new_16.png""
                                               Stretch=""None"" /> 
                                        </Button> 
                                        </DataTemplate>";
            return XAMLString;
        }
        /// <summary>
        /// Uses the same command lookup as CreateAddButton, but with removeItemButtonClickedCmd.
        /// The icon follows the row's isDeleted property: the delete image when it is false, the
        /// undo image when it is true, and no image when it is neither.
        /// </summary>
        public static string CreateDeleteButton()
        {
            string XAMLString = $@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                                                      xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
                                        <Button Command=""{{Binding DataContext.removeItemButtonClickedCmd, RelativeSource={{RelativeSource FindAncestor, AncestorType={{x:Type DataGrid}}}}}}""
                                                CommandParameter=""{{Binding}}"" Height=""20"">                                             
			                                <Image>
                                            <Image.Style>
                                                <Style TargetType = ""{{x:Type Image}}"">
                                                    <Style.Triggers>
                                                      <DataTrigger Binding = ""{{Binding Path=isDeleted}}"" Value = ""false"">
                                                        <Setter Property = ""Source"" Value = ""pack://application:,,,/TORLENIX.RevitConnector;component/UI/Images/delete_16.png""/>
                                                      </DataTrigger>
                                                      <DataTrigger Binding = ""{{Binding Path=isDeleted}}"" Value = ""true"">
                                                        <Setter Property = ""Source"" Value = ""pack://application:,,,/TORLENIX.RevitConnector;component/UI/Images/undo_20.png""/>
                                                      </DataTrigger>
                                                    </Style.Triggers>
                                                </Style>
                                            </Image.Style>
                                          </Image>
                                        </Button> 
                                        </DataTemplate>";
            return XAMLString;
        }
        /// <summary>
        /// Parses a two-part cell for the item's Columns entry at index. Text1 sits in an
        /// auto-width column with a 5-unit right margin, and Text2 fills the remaining width,
        /// right-aligned. With index 0 the paths become Columns[0].Text1 and Columns[0].Text2.
        /// </summary>
        internal static DataTemplate CreateGridViewColumnSimple(int index)
        {
            string XAMLString = $@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                                                      xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
                                          <Grid>
                                            <Grid.ColumnDefinitions>
                                              <ColumnDefinition Width=""Auto""/>
                                              <ColumnDefinition />
                                            </Grid.ColumnDefinitions>
                                            <TextBlock Grid.Column=""0""
                                                       Text=""{{Binding Columns[{index}].Text1}}""
                                                       VerticalAlignment=""Center""
                                                       Margin=""0,0,5,0""
                                                       HorizontalAlignment=""Stretch"" />
                                            <TextBlock Grid.Column=""1""
                                                       Text=""{{Binding Columns[{index}].Text2}}""
                                                       VerticalAlignment=""Center""
                                                       HorizontalAlignment=""Stretch""
                                                       TextAlignment=""Right""/>
                                          </Grid>
                                        </DataTemplate>";

            return CreateDataTemplate(XAMLString);
        }
        /// <summary>
        /// Parses an image cell bound to the row's synch_param_image property. Source goes through
        /// an image-to-ImageSource converter and Visibility through a null-to-visibility converter.
        /// Both converters are declared in the Grid's own resources, so StaticResource finds them
        /// without any outer dictionary.
        /// </summary>
        internal static DataTemplate CreateImageTemplate(string source1)
        {
            string XAMLString = $@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                                                      xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
                                                      xmlns:myConv=""clr-namespace:BrivoLin.Converters;assembly=BrivoLin.2025.2.2.2"">
                                          <Grid>
                                          <Grid.Resources>
                                              <myConv:ImageToImageSource x:Key=""imageConverter2"" /> 
                                              <myConv:NullToVisibility x:Key=""nullToVisibilityConverter2""/>
                                          </Grid.Resources>
                                            <Grid.ColumnDefinitions>
                                              <ColumnDefinition Width=""Auto""/>
                                            </Grid.ColumnDefinitions>
                                              <Image Visibility=""{{ Binding Path=synch_param_image, Converter = {{StaticResource nullToVisibilityConverter2}}}}"" 
                                                     Source=""{{Binding Path=synch_param_image, Converter={{StaticResource imageConverter2}}}}""
                                                     Stretch = ""None""  /> 
                 
                                          </Grid>
                                        </DataTemplate>";

            return CreateDataTemplate(XAMLString);
        }
        /// <summary>
        /// Parses a cell that shows the value at source1 and, when source2 is non-empty, the value
        /// at source2 beside it in a one-row UniformGrid. bgrndColor1 paints the whole grid. In the
        /// two-value case bgrndColor2 paints the second text block; in the one-value case it
        /// replaces the grid background when synch_param_isSchematicObject is true.
        /// col2foreGroundColor is written into a Setter value, so it must be a color name or hex
        /// string the brush converter accepts.
        /// </summary>
        internal static DataTemplate CreateGridCellTemplate(string source1, Color bgrndColor1, string? source2, Color bgrndColor2, string col2foreGroundColor = "Red")
        {
            // A null source2 is treated as empty, which selects the single-value layout below.
            if (source2 == null)
                source2 = string.Empty;

            // This is a plain format string, not an interpolated one, so its single braces are
            // string.Format holes that receive the scRGB channels of a color.
            string soildColorStr = @"<SolidColorBrush>
                                          <SolidColorBrush.Color>
                                            <Color ScA=""{0}""
                                                   ScR=""{1}""
                                                   ScG=""{2}""
                                                   ScB=""{3}"" />
                                            </SolidColorBrush.Color>
                                          </SolidColorBrush>";

            // Channels are written with the invariant culture so the decimal separator is always a
            // dot. Under a culture that uses commas, 0.5 would become 0,5, which XAML cannot read
            // as a float. For opaque pure red the four values come out as 1, 1, 0, 0.
            var _bgrndColor1 = string.Format(soildColorStr,
                                  Convert.ToSingle(bgrndColor1.ScA).ToString(CultureInfo.InvariantCulture),
                                  Convert.ToSingle(bgrndColor1.ScR).ToString(CultureInfo.InvariantCulture),
                                  Convert.ToSingle(bgrndColor1.ScG).ToString(CultureInfo.InvariantCulture),
                                  Convert.ToSingle(bgrndColor1.ScB).ToString(CultureInfo.InvariantCulture));

            var _bgrndColor2 = string.Format(soildColorStr,
                                  Convert.ToSingle(bgrndColor2.ScA).ToString(CultureInfo.InvariantCulture),
                                  Convert.ToSingle(bgrndColor2.ScR).ToString(CultureInfo.InvariantCulture),
                                  Convert.ToSingle(bgrndColor2.ScG).ToString(CultureInfo.InvariantCulture),
                                  Convert.ToSingle(bgrndColor2.ScB).ToString(CultureInfo.InvariantCulture));

            // The grid has one column when only source1 is shown and two when source2 is also
            // given; UniformGrid then splits the width evenly.
            int colCount = string.IsNullOrEmpty(source2) ? 1 : 2;

            // The negative margin extends the grid 4 units left and right and 2 units up and down
            // beyond its layout slot, so the background reaches further toward the cell border.
            // Column2LabelStyle paints its text in col2foreGroundColor and switches to black when
            // the converter returns 0 for the values at source1 and source2.
            string XAMLString = $@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                                                      xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
                                                      xmlns:myConv=""clr-namespace:BrivoLin.Converters;assembly=BrivoLin.2025.2.2.2"">
                                          <UniformGrid x:Name=""uniformGrid""
                                                       Rows=""1""
                                                       Columns=""{colCount}""
                                                       Margin=""-4,-2"">                                             
                                            <UniformGrid.Background>
                                              {_bgrndColor1}
                                            </UniformGrid.Background>
                                            <UniformGrid.Resources>
                                              <myConv:StrValuesEqualityToInt x:Key=""StrValuesEqualityToIntConverter"" />
                                              <Style x:Key=""Column2LabelStyle""
                                                     TargetType=""TextBlock"">
                                                <Setter Property=""Foreground""
                                                        Value=""{col2foreGroundColor}"" />
                                                <Style.Triggers>
                                                  <DataTrigger Value=""0"">
                                                    <DataTrigger.Binding>
                                                      <MultiBinding Converter=""{{StaticResource StrValuesEqualityToIntConverter}}"">
                                                        <Binding Path=""{source1}""></Binding>
                                                        <Binding Path=""{source2}""></Binding>
                                                      </MultiBinding>
                                                    </DataTrigger.Binding>
                                                    <Setter Property=""Foreground""
                                                            Value=""Black"" />
                                                  </DataTrigger>
                                                </Style.Triggers>
                                              </Style>
                                            </UniformGrid.Resources>";

            // The first text block always shows source1 and shows the grid background behind it.
            XAMLString += $@"<TextBlock Text=""{{Binding {source1}}}""
                                             TextAlignment=""Center""
                                             Padding=""3,0,3,2"" />";

            // Each branch closes UniformGrid and DataTemplate itself, so the markup is only well
            // formed after one of them has run.
            if (!string.IsNullOrEmpty(source2))
            {
                XAMLString += $@"
                                      <TextBlock Text=""{{Binding {source2}}}""
                                                 TextAlignment=""Center""
                                                 Style=""{{StaticResource Column2LabelStyle}}""
                                                 Padding=""3,0,3,2"" >
                                          <TextBlock.Background>
                                            {_bgrndColor2}
                                          </TextBlock.Background>
                                        </TextBlock>
                                      </UniformGrid>
                                      </DataTemplate>";
            }
            else
            {
                // With one value there is no second text block to carry bgrndColor2. Instead, a
                // template trigger targets the named uniformGrid and swaps its background when the
                // row's synch_param_isSchematicObject is True.
                XAMLString += $@"    </UniformGrid>
                                      <DataTemplate.Triggers>
                                        <DataTrigger Binding=""{{Binding synch_param_isSchematicObject}}"" Value=""True"">
                                            <Setter TargetName=""uniformGrid""
                                                  Property=""Background"">
                                                  <Setter.Value> {_bgrndColor2} </Setter.Value>
                                            </Setter>
                                          </DataTrigger>
                                      </DataTemplate.Triggers>
                                    </DataTemplate>";
            }

            return CreateDataTemplate(XAMLString);
        }
        /// <summary>
        /// Feeds the XAML through an XmlReader into XamlReader.Load. Markup that fails to parse
        /// throws, and a root that is not a DataTemplate yields null through the as cast.
        /// </summary>
        private static DataTemplate CreateDataTemplate(string xamlStr)
        {
            StringReader stringReader = new StringReader(xamlStr);
            var reader = System.Xml.XmlReader.Create(stringReader);
            return XamlReader.Load(reader) as DataTemplate;
        }
    }
}
