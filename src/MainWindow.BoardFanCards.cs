/*
 * Builds the expandable card for one motherboard fan or pump control channel and runs its three
 * modes: automatic (the board's default), a manual fixed percent, and a temperature curve.
 * CreateBoardFanCard stores every control it builds on the BoardFanChannel. That object also holds
 * the curve arrays, the drag index and the Suppress flag that all the handlers here share. Mode
 * changes write through SetBoardFan, ApplyBoardFan or ApplyBoardFanCurve and persist through
 * SaveBoardFanStates. RenderBoardFanCurve redraws the chart on resize and while a point is
 * dragged, and BoardCurveSpeed maps a temperature to a duty. Suppress is raised around
 * programmatic checkbox and slider changes so their handlers don't write to the fan a second time.
 */
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Line = System.Windows.Shapes.Line;
using Path = System.IO.Path;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using TextBox = System.Windows.Controls.TextBox;
using Slider = System.Windows.Controls.Slider;
using MessageBox = System.Windows.MessageBox;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the card for one channel and stores its header texts, mode controls, canvas,
        /// polyline, dots and labels on ch. Numbering counts the channels that come before ch in
        /// _boardFanChannels, so ch is expected to be in that list already.
        /// </summary>
        private Expander CreateBoardFanCard(BoardFanChannel ch)
        {
            string boardKind=BoardFanKind(ch.Control.Name);
            // Only the CPU fan card starts expanded; pumps and case fans start collapsed.
            bool expanded=boardKind=="CPU FAN";

            var card=new Expander
            {
                Margin=new Thickness(0,0,10,8),
                IsExpanded=expanded
            };
            // Resource references are resolved dynamically, so the card follows a change of the
            // theme dictionaries without being rebuilt.
            card.SetResourceReference(Expander.StyleProperty,"FanControlExpanderStyle");

            var header=new Grid{Margin=new Thickness(2,2,2,4)};
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            header.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});

            // Counts pump controls on all non-GPU hardware, not only the channels in
            // _boardFanChannels; when there is at most one, its title is "CPU PUMP" instead of a
            // numbered name.
            int pumpTotal=AllFanHardware()
                .Where(h=>!IsGpuHardware(h))
                .SelectMany(h=>h.Sensors)
                .Count(s=>s.SensorType==SensorType.Control &&
                          s.Control is not null &&
                          BoardFanKind(s.Name)=="PUMP");
            // One-based position among the earlier pump channels. For example, with channels [CASE
            // FAN, PUMP, ch as PUMP] one pump comes before ch, so the index is 2 and the title
            // becomes "PUMP #2" when pumpTotal is 2.
            int pumpIndex=_boardFanChannels.TakeWhile(c=>!ReferenceEquals(c,ch))
                .Count(c=>BoardFanKind(c.Control.Name)=="PUMP")+1;

            // Case fans are numbered the same way as pumps; any other kind is shown exactly as
            // BoardFanKind returns it.
            string title=boardKind switch
            {
                "CPU FAN" => "CPU FAN",
                "PUMP" when pumpTotal<=1 => "CPU PUMP",
                "PUMP" => $"PUMP #{pumpIndex}",
                "CASE FAN" => $"CASE FAN #{_boardFanChannels.TakeWhile(c=>!ReferenceEquals(c,ch)).Count(c=>BoardFanKind(c.Control.Name)=="CASE FAN")+1}",
                _ => boardKind
            };

            var titleText=new TextBlock
            {
                Text=title,
                FontSize=11,
                FontWeight=FontWeights.Bold,
                VerticalAlignment=VerticalAlignment.Center
            };
            titleText.SetResourceReference(TextBlock.ForegroundProperty,"HdtTextBrush");

            // The header texts are kept on ch so they can be changed after the card is built; this
            // method only sets their starting text.
            ch.HeaderRpmText=new TextBlock
            {
                Text="0 RPM",
                FontSize=10,
                Margin=new Thickness(8,0,12,0),
                VerticalAlignment=VerticalAlignment.Center
            };
            ch.HeaderRpmText.SetResourceReference(TextBlock.ForegroundProperty,"HdtMutedTextBrush");
            Grid.SetColumn(ch.HeaderRpmText,1);

            ch.HeaderModeText=new TextBlock
            {
                Text="Auto",
                FontSize=10,
                VerticalAlignment=VerticalAlignment.Center
            };
            ch.HeaderModeText.SetResourceReference(TextBlock.ForegroundProperty,"HdtValueTextBrush");
            Grid.SetColumn(ch.HeaderModeText,2);

            header.Children.Add(titleText);
            header.Children.Add(ch.HeaderRpmText);
            header.Children.Add(ch.HeaderModeText);
            card.Header=header;

            var body=new StackPanel();
            card.Content=body;

            var summaryCard=new Border
            {
                Padding=new Thickness(10,6,10,7),
                BorderThickness=new Thickness(1),
                CornerRadius=new CornerRadius(6),
                Margin=new Thickness(0,0,0,8)
            };
            summaryCard.SetResourceReference(Border.BackgroundProperty,"HdtCardBrush");
            summaryCard.SetResourceReference(Border.BorderBrushProperty,"HdtSoftBorderBrush");

            var summary=new StackPanel();
            summaryCard.Child=summary;
            body.Children.Add(summaryCard);

            // Shows the name of the hardware the control belongs to, not the name of the control
            // sensor.
            var sensorName=new TextBlock
            {
                Text=ch.Hardware.Name,
                FontSize=9,
                Margin=new Thickness(0,0,0,4)
            };
            sensorName.SetResourceReference(TextBlock.ForegroundProperty,"HdtMutedTextBrush");
            summary.Children.Add(sensorName);

            bool boardIsPump=boardKind=="PUMP";

            // Starts checked, which matches the disabled slider and manual input below; the
            // checked state means the board controls the speed.
            ch.Auto=new CheckBox
            {
                Content=boardIsPump ? "Automatic pump control" : "Automatic fan control",
                IsChecked=true,
                Margin=new Thickness(0,4,0,5),
                Padding=new Thickness(4,-2,0,0)
            };
            ch.Auto.SetResourceReference(Control.ForegroundProperty,"HdtTextBrush");
            summary.Children.Add(ch.Auto);

            var speedRow=new Grid{Margin=new Thickness(0,0,0,4)};
            speedRow.ColumnDefinitions.Add(new ColumnDefinition());
            speedRow.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});

            var speedLabel=new TextBlock
            {
                Text=boardIsPump ? "Pump Speed" : "Fan Speed",
                FontWeight=FontWeights.SemiBold
            };
            speedLabel.SetResourceReference(TextBlock.ForegroundProperty,"HdtTextBrush");

            // Shows "Auto" or "N%"; ApplyBoardFan and SetBoardFan update it after they write.
            ch.SpeedText=new TextBlock
            {
                Text="Auto",
                FontWeight=FontWeights.SemiBold
            };
            ch.SpeedText.SetResourceReference(TextBlock.ForegroundProperty,"HdtValueTextBrush");
            Grid.SetColumn(ch.SpeedText,1);

            speedRow.Children.Add(speedLabel);
            speedRow.Children.Add(ch.SpeedText);
            summary.Children.Add(speedRow);

            ch.RpmText=new TextBlock
            {
                Text="RPM: --",
                FontSize=9,
                Margin=new Thickness(0,2,0,4)
            };
            ch.RpmText.SetResourceReference(TextBlock.ForegroundProperty,"HdtMutedTextBrush");
            summary.Children.Add(ch.RpmText);

            // The range is 0 to 100, in the same percent units that SetBoardFan writes. The slider
            // starts at 100 and stays disabled until Auto is unchecked.
            ch.Slider=new Slider
            {
                Minimum=0,
                Maximum=100,
                Value=100,
                IsEnabled=false,
                Margin=new Thickness(0,2,0,4)
            };
            ch.Slider.SetResourceReference(Control.StyleProperty,"ModernSliderDark");
            summary.Children.Add(ch.Slider);

            var manualRow=new Grid
            {
                HorizontalAlignment=HorizontalAlignment.Center
            };
            manualRow.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            // Columns are label, a 10 px gap, the 76 px input, a 5 px gap and the percent sign.
            manualRow.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(10)});
            manualRow.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(76)});
            manualRow.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(5)});
            manualRow.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});

            var manualLabel=new TextBlock
            {
                Text="Manual value",
                VerticalAlignment=VerticalAlignment.Center,
                Opacity=0.65
            };
            manualLabel.SetResourceReference(TextBlock.ForegroundProperty,"HdtTextBrush");
            manualRow.Children.Add(manualLabel);

            // The typed value takes effect only when Enter is pressed (see the KeyDown handler
            // below).
            ch.ManualInput=new TextBox
            {
                Width=76,
                Height=20,
                Padding=new Thickness(2,0,2,0),
                Text="100",
                HorizontalContentAlignment=HorizontalAlignment.Right,
                VerticalContentAlignment=VerticalAlignment.Center,
                IsEnabled=false
            };
            ch.ManualInput.SetResourceReference(FrameworkElement.StyleProperty,"OverclockInputTextBoxStyle");
            Grid.SetColumn(ch.ManualInput,2);
            manualRow.Children.Add(ch.ManualInput);

            var percentLabel=new TextBlock
            {
                Text="%",
                VerticalAlignment=VerticalAlignment.Center,
                Opacity=0.75
            };
            percentLabel.SetResourceReference(TextBlock.ForegroundProperty,"HdtTextBrush");
            Grid.SetColumn(percentLabel,4);
            manualRow.Children.Add(percentLabel);

            summary.Children.Add(manualRow);
            // Only case fans get a temperature source picker; for other kinds this method leaves
            // TemperatureSourceCombo unset.
            if(boardKind=="CASE FAN")
            {
                var sourceCard=new Border
                {
                    Padding=new Thickness(10,8,10,8),
                    BorderThickness=new Thickness(1),
                    CornerRadius=new CornerRadius(6),
                    Margin=new Thickness(0,0,0,8)
                };
                sourceCard.SetResourceReference(Border.BackgroundProperty,"HdtCardBrush");
                sourceCard.SetResourceReference(Border.BorderBrushProperty,"HdtSoftBorderBrush");
                var sourceGrid=new Grid();
                sourceGrid.ColumnDefinitions.Add(new ColumnDefinition());
                sourceGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(132)});
                var sourceLabel=new TextBlock
                {
                    Text="Temperature Source",
                    VerticalAlignment=VerticalAlignment.Center,
                    FontWeight=FontWeights.SemiBold
                };
                sourceLabel.SetResourceReference(TextBlock.ForegroundProperty,"HdtTextBrush");
                ch.TemperatureSourceCombo=new ComboBox
                {
                    Height=22,
                    HorizontalContentAlignment=HorizontalAlignment.Center
                };
                ch.TemperatureSourceCombo.SetResourceReference(FrameworkElement.StyleProperty,"FanControlComboBoxStyle");
                Grid.SetColumn(ch.TemperatureSourceCombo,1);
                sourceGrid.Children.Add(sourceLabel);
                sourceGrid.Children.Add(ch.TemperatureSourceCombo);
                sourceCard.Child=sourceGrid;
                body.Children.Add(sourceCard);
                // The combo is filled before SelectionChanged is subscribed, so the first fill
                // doesn't run the handler and save.
                RefreshBoardFanTemperatureSources(ch);
                ch.TemperatureSourceCombo.SelectionChanged+=(s,e)=>
                {
                    // The per-tick refresh reselects the same source, so only a new key is saved.
                    if(ch.TemperatureSourceCombo.SelectedItem is BoardFanTemperatureSource selected &&
                       !selected.Key.Equals(ch.TemperatureSourceKey,StringComparison.OrdinalIgnoreCase))
                    {
                        ch.TemperatureSourceKey=selected.Key;
                        SaveBoardFanStates();
                    }
                };
            }

            var curveCard=new Border
            {
                Padding=new Thickness(10),
                BorderThickness=new Thickness(1),
                CornerRadius=new CornerRadius(6),
                Margin=new Thickness(0,0,0,4)
            };
            curveCard.SetResourceReference(Border.BackgroundProperty,"HdtCardBrush");
            curveCard.SetResourceReference(Border.BorderBrushProperty,"HdtSoftBorderBrush");
            body.Children.Add(curveCard);

            var curvePanel=new StackPanel();
            curveCard.Child=curvePanel;

            var top=new Grid{Margin=new Thickness(0,0,0,8)};
            top.ColumnDefinitions.Add(new ColumnDefinition());
            top.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});

            var curveTitle=new TextBlock
            {
                Text=boardIsPump ? "PUMP CURVE" : "FAN CURVE",
                FontSize=11,
                FontWeight=FontWeights.Bold
            };
            curveTitle.SetResourceReference(TextBlock.ForegroundProperty,"HdtTextBrush");

            // Curve mode can be turned on only if a temperature could be read for the channel's
            // TemperatureSourceKey when the card was built.
            ch.Curve=new CheckBox
            {
                Content=boardIsPump ? "Pump Speed (%)" : "Fan Speed (%)",
                IsEnabled=ReadBoardFanTemperature(ch.TemperatureSourceKey).HasValue,
                Margin=new Thickness(0,0,5,0)
            };
            ch.Curve.SetResourceReference(Control.ForegroundProperty,"HdtMutedTextBrush");
            Grid.SetColumn(ch.Curve,1);

            top.Children.Add(curveTitle);
            top.Children.Add(ch.Curve);
            curvePanel.Children.Add(top);

            // The canvas stays disabled until curve mode is on; CurveChanged switches IsEnabled to
            // match the Curve box.
            ch.Canvas=new Canvas
            {
                Height=164,
                Background=System.Windows.Media.Brushes.Transparent,
                ClipToBounds=true,
                IsEnabled=false
            };

            var chart=new Border
            {
                Height=164,
                Padding=new Thickness(7),
                BorderThickness=new Thickness(1),
                CornerRadius=new CornerRadius(3),
                Child=ch.Canvas,
                Background=new SolidColorBrush(Color.FromArgb(23,0,0,0))
            };
            chart.SetResourceReference(Border.BorderBrushProperty,"HdtSoftBorderBrush");
            curvePanel.Children.Add(chart);

            // The polyline ignores hit testing so clicks reach the dots and the canvas beneath it.
            ch.Line=new Polyline
            {
                StrokeThickness=3,
                StrokeLineJoin=PenLineJoin.Round,
                IsHitTestVisible=false
            };
            ch.Line.SetResourceReference(Shape.StrokeProperty,"HdtRedBrush");
            ch.Canvas.Children.Add(ch.Line);

            // Adds one draggable dot and one value label for each curve point. RenderBoardFanCurve
            // positions Points[i] and Labels[i] by the same index as Speeds[i].
            for(int i=0;i<ch.Speeds.Length;i++)
            {
                // Copies the index so each handler keeps its own point; the loop variable is
                // shared by every iteration and would hold the final value.
                int idx=i;

                var dot=new Ellipse
                {
                    Width=14,
                    Height=14,
                    Cursor=System.Windows.Input.Cursors.SizeNS
                };
                dot.SetResourceReference(Shape.FillProperty,"HdtMutedTextBrush");

                var label=new TextBlock
                {
                    FontSize=9,
                    IsHitTestVisible=false
                };
                label.SetResourceReference(TextBlock.ForegroundProperty,"HdtRedBrush");

                // Capturing the mouse keeps MouseMove arriving while the pointer leaves the small
                // dot. The event bubbles to the canvas, where BoardCurveMouseMove does the drag.
                dot.MouseLeftButtonDown+=(s,e)=>
                {
                    ch.DragIndex=idx;
                    dot.CaptureMouse();
                    e.Handled=true;
                };

                // Ends the drag and saves once per drag rather than on every move.
                dot.MouseLeftButtonUp+=(s,e)=>
                {
                    ch.DragIndex=-1;
                    dot.ReleaseMouseCapture();
                    SaveBoardFanStates();
                    e.Handled=true;
                };

                ch.Points.Add(dot);
                ch.Labels.Add(label);
                // The label is added before the dot, so the dot is drawn above it and stays
                // clickable.
                ch.Canvas.Children.Add(label);
                ch.Canvas.Children.Add(dot);
            }

            ch.Canvas.MouseMove+=(s,e)=>BoardCurveMouseMove(ch,e);
            // The first draw happens when layout gives the canvas a size; a draw before that is
            // skipped by the size check in RenderBoardFanCurve.
            ch.Canvas.SizeChanged+=(s,e)=>RenderBoardFanCurve(ch);

            var note=new TextBlock
            {
                Text=boardIsPump ? "Drag a point vertically to change pump speed." : "Drag a point vertically to change fan speed.",
                FontSize=9,
                TextAlignment=TextAlignment.Center,
                Margin=new Thickness(0,7,0,0)
            };
            note.SetResourceReference(TextBlock.ForegroundProperty,"HdtMutedTextBrush");
            curvePanel.Children.Add(note);

            // Returning to Auto also unchecks Curve and hands the fan back to the board. If Curve
            // was checked, its Unchecked handler runs first and, seeing Auto checked, also calls
            // ApplyBoardFan with null.
            ch.Auto.Checked+=(s,e)=>
            {
                if(ch.Suppress) return;
                ch.Slider.IsEnabled=false;
                ch.ManualInput.IsEnabled=false;
                ch.Curve.IsChecked=false;
                ApplyBoardFan(ch,null);
            };

            // Leaving Auto writes the slider's current value, for example 62.6 rounds to 63%. If
            // that write fails, the box is rechecked under Suppress, so the Checked handler
            // doesn't run and only the controls are reset.
            ch.Auto.Unchecked+=(s,e)=>
            {
                if(ch.Suppress) return;
                ch.Slider.IsEnabled=true;
                ch.ManualInput.IsEnabled=true;
                if(!SetBoardFan(ch,ClampFanPWM((int)Math.Round(ch.Slider.Value))))
                {
                    ch.Suppress=true;
                    ch.Auto.IsChecked=true;
                    ch.Slider.IsEnabled=false;
                    ch.ManualInput.IsEnabled=false;
                    ch.Suppress=false;
                }
            };

            // Each slider step writes and saves while in manual mode. The matching text is set
            // under Suppress, and a failed write drops the card back to Auto the same way the
            // Unchecked handler does.
            ch.Slider.ValueChanged+=(s,e)=>
            {
                if(ch.Suppress || ch.Auto.IsChecked==true) return;
                int percent=(int)Math.Round(Math.Clamp(e.NewValue,0,100));
                ch.Suppress=true;
                ch.ManualInput.Text=percent.ToString();
                ch.Suppress=false;
                if(!SetBoardFan(ch,ClampFanPWM(percent)))
                {
                    ch.Suppress=true;
                    ch.Auto.IsChecked=true;
                    ch.Slider.IsEnabled=false;
                    ch.ManualInput.IsEnabled=false;
                    ch.Suppress=false;
                }
            };

            // Enter applies the typed value. Text that isn't an integer is ignored, and "150"
            // becomes 100. The slider is moved under Suppress so its ValueChanged handler doesn't
            // write a second time.
            ch.ManualInput.KeyDown+=(s,e)=>
            {
                if(e.Key!=Key.Enter) return;
                if(!int.TryParse(ch.ManualInput.Text,out int percent)) return;
                percent=ClampFanPWM(percent);
                ch.Suppress=true;
                ch.Slider.Value=Math.Clamp(percent,0,100);
                ch.Suppress=false;
                SetBoardFan(ch,percent);
            };

            // Both check states go through CurveChanged, which reads IsChecked to decide the mode.
            ch.Curve.Checked+=(s,e)=>CurveChanged(ch);
            ch.Curve.Unchecked+=(s,e)=>CurveChanged(ch);

            return card;
        }
        /// <summary>
        /// Keeps a duty inside 0 to 100, for example -5 becomes 0 and 140 becomes 100.
        /// </summary>
        private static int ClampFanPWM(int percent)
        {
            // Control sensors take their duty in percent.
            return Math.Clamp(percent,0,100);
        }

        /// <summary>
        /// Drives the fan at a fixed duty. False when the control takes no software value or the
        /// write throws, so the caller can drop the card back to automatic.
        /// </summary>
        private bool SetBoardFan(BoardFanChannel ch,int percent)
        {
            var control=ch.Control.Control;
            if(control==null) return false;
            try{control.SetSoftware(percent);}
            catch{return false;}
            // The speed text and the saved state change only after the write succeeds.
            ch.SpeedText.Text=$"{percent}%";
            SaveBoardFanStates();
            return true;
        }

        /// <summary>
        /// Null hands the fan back to the board with SetDefault; a value is written as SetBoardFan
        /// writes it.
        /// </summary>
        private void ApplyBoardFan(BoardFanChannel ch,int? percent)
        {
            if(percent.HasValue)
            {
                SetBoardFan(ch,percent.Value);
                return;
            }
            // As in the Auto restore, a failed write is ignored: there is no mode left to fall
            // back to.
            try{ch.Control.Control?.SetDefault();}catch{}
            // Shows "Auto" and saves, even when the control is null or SetDefault throws.
            ch.SpeedText.Text="Auto";
            SaveBoardFanStates();
        }

        /// <summary>
        /// Switches between curve mode and the mode shown by the Auto box; it does nothing while
        /// Suppress is set by another handler.
        /// </summary>
        private void CurveChanged(BoardFanChannel ch)
        {
            if(ch.Suppress) return;
            bool curve=ch.Curve.IsChecked==true;
            ch.Canvas.IsEnabled=curve;
            if(curve)
            {
                // Curve mode leaves Auto unchecked, as a restored curve does. Under Suppress the
                // Unchecked handler does not write the manual value in between.
                ch.Suppress=true;
                ch.Auto.IsChecked=false;
                ch.Suppress=false;
                ch.Slider.IsEnabled=false;
                ch.ManualInput.IsEnabled=false;
                // Applies the curve as soon as the mode is entered, not on the next tick, and
                // saves that curve mode is on.
                ApplyBoardFanCurve(ch);
                SaveBoardFanStates();
            }
            // Leaving the curve goes to the mode the Auto box shows, Manual when it is unchecked.
            else if(ch.Auto.IsChecked==true)
                ApplyBoardFan(ch,null);
            else
            {
                ch.Slider.IsEnabled=true;
                ch.ManualInput.IsEnabled=true;
                SetBoardFan(ch,ClampFanPWM((int)Math.Round(ch.Slider.Value)));
            }
        }
        /// <summary>
        /// Rebuilds the grid and axis labels and moves the line, dots and labels to match Speeds.
        /// The plot area is inset by 32 px on the left, 8 px on the right and top, and 22 px at the
        /// bottom. For example, a 300×164 canvas gives a 260×134 plot, so a 50% point sits at y = 8
        /// + 134 × 0.5 = 75.
        /// </summary>
        private void RenderBoardFanCurve(BoardFanChannel ch)
        {
            double w=ch.Canvas.ActualWidth;
            double h=ch.Canvas.ActualHeight;
            // Before layout, ActualWidth and ActualHeight are 0, and a very small canvas would
            // leave no plot area, so nothing is drawn.
            if(w<=40 || h<=40) return;

            // Only the elements tracked in GridElements are removed; the polyline, dots and labels
            // are reused, so a redraw doesn't stack copies of them.
            foreach(var visual in ch.GridElements)
                ch.Canvas.Children.Remove(visual);
            ch.GridElements.Clear();

            double left=32,right=8,top=8,bottom=22;
            double plotW=w-left-right;
            double plotH=h-top-bottom;

            for(int i=0;i<=5;i++)
            {
                double y=top+plotH*i/5;
                var g=new Line{X1=left,Y1=y,X2=w-right,Y2=y,StrokeThickness=1,IsHitTestVisible=false};
                g.SetResourceReference(Shape.StrokeProperty,"HdtGraphGridBrush");
                // Grid lines are inserted at index 0 so they draw behind the curve, dots and
                // labels.
                ch.Canvas.Children.Insert(0,g);
                ch.GridElements.Add(g);

                if(i<5)
                {
                    // Labels run from 100% down to 20% across the five bands; the bottom line has
                    // no percent label, and a separate "0" is placed in the lower-left corner.
                    var pct=new TextBlock{Text=$"{100-i*20}%",FontSize=9,IsHitTestVisible=false};
                    pct.SetResourceReference(TextBlock.ForegroundProperty,"HdtMutedTextBrush");
                    Canvas.SetLeft(pct,0);
                    Canvas.SetTop(pct,y-6);
                    ch.Canvas.Children.Add(pct);
                    ch.GridElements.Add(pct);
                }
            }

            for(int i=0;i<ch.Temps.Length;i++)
            {
                // Columns are spaced evenly by index, not by temperature value, so uneven
                // temperature steps still get equal widths.
                double x=left+plotW*i/(ch.Temps.Length-1.0);
                var g=new Line{X1=x,Y1=top,X2=x,Y2=top+plotH,StrokeThickness=1,IsHitTestVisible=false};
                g.SetResourceReference(Shape.StrokeProperty,"HdtGraphGridBrush");
                ch.Canvas.Children.Insert(0,g);
                ch.GridElements.Add(g);

                var t=new TextBlock{Text=$"{ch.Temps[i]}°C",FontSize=9,IsHitTestVisible=false};
                t.SetResourceReference(TextBlock.ForegroundProperty,"HdtMutedTextBrush");
                Canvas.SetLeft(t,x-12);
                Canvas.SetTop(t,top+plotH+4);
                ch.Canvas.Children.Add(t);
                ch.GridElements.Add(t);
            }

            var zero=new TextBlock{Text="0",FontSize=9,IsHitTestVisible=false};
            zero.SetResourceReference(TextBlock.ForegroundProperty,"HdtMutedTextBrush");
            Canvas.SetLeft(zero,0);
            Canvas.SetTop(zero,top+plotH+4);
            ch.Canvas.Children.Add(zero);
            ch.GridElements.Add(zero);

            ch.Line.Points.Clear();
            for(int i=0;i<ch.Speeds.Length;i++)
            {
                double x=left+plotW*i/(ch.Speeds.Length-1.0);
                // 100% maps to the top of the plot and 0% to its bottom.
                double y=top+plotH*(100-ch.Speeds[i])/100.0;
                ch.Line.Points.Add(new System.Windows.Point(x,y));
                Canvas.SetLeft(ch.Points[i],x-7);
                Canvas.SetTop(ch.Points[i],y-7);
                ch.Labels[i].Text=$"{ch.Speeds[i]}%";
                Canvas.SetLeft(ch.Labels[i],x-10);
                // Each value label sits 22 px above its dot, clamped to 0 so labels near 100% stay
                // inside the canvas.
                Canvas.SetTop(ch.Labels[i],Math.Max(0,y-22));
            }
        }
        /// <summary>
        /// Turns the pointer height into a percent for the dragged point, using the same top and
        /// bottom insets as RenderBoardFanCurve. With h = 164, plotH is 134, so a pointer at y = 75
        /// gives 100 − 67 × 100 / 134 = 50%.
        /// </summary>
        private void BoardCurveMouseMove(BoardFanChannel ch,System.Windows.Input.MouseEventArgs e)
        {
            if(ch.DragIndex<0 || e.LeftButton!=MouseButtonState.Pressed) return;

            double h=ch.Canvas.ActualHeight;
            if(h<=40) return;

            double top=8;
            double bottom=22;
            double plotH=h-top-bottom;
            // Clamping to the plot area keeps drags past the edges at 100% or 0%.
            double y=Math.Clamp(e.GetPosition(ch.Canvas).Y,top,top+plotH);
            int speed=(int)Math.Round(100-(y-top)*100/plotH);
            ch.Speeds[ch.DragIndex]=Math.Clamp(speed,0,100);
            RenderBoardFanCurve(ch);
            // The curve is written live only in curve mode; saving is left to the button release.
            if(ch.Curve.IsChecked==true)
                ApplyBoardFanCurve(ch);
        }

        /// <summary>
        /// Linear interpolation over the curve, assuming Temps is ascending; temperatures outside
        /// the range take the first or last speed. For example, with points (40°C, 30%) and (60°C,
        /// 70%), a reading of 50°C gives a fraction of 0.5 and a speed of 50%.
        /// </summary>
        private static float BoardCurveSpeed(BoardFanChannel ch,float temp)
        {
            if(temp<=ch.Temps[0]) return ch.Speeds[0];
            int last=ch.Temps.Length-1;
            if(temp>=ch.Temps[last]) return ch.Speeds[last];
            for(int i=0;i<last;i++)
            {
                if(temp>=ch.Temps[i] && temp<=ch.Temps[i+1])
                {
                    float fraction=(temp-ch.Temps[i])/(ch.Temps[i+1]-ch.Temps[i]);
                    return ch.Speeds[i]+fraction*(ch.Speeds[i+1]-ch.Speeds[i]);
                }
            }
            // Reached when no segment contains temp, such as a NaN reading, for which every
            // comparison is false; the fan then runs at 100%.
            return 100;
        }
    }
}
