/*
 * Runs the window's GPU fan controls, typed entry for the overclock sliders and timed CPU stress
 * runs. A draggable fan curve is drawn on canvases, and the fan mode is switched among Auto,
 * Manual and Curve, with speeds sent to whichever GPU control is active. Shared fields hold the
 * state: _fanCurveSpeeds keeps one speed per entry of _fanCurveTemperatures, _fanControlMode picks
 * the path that reaches the fans, and _fanControlState is written after fan changes. The curve
 * editor is built on the canvas Loaded event and must exist before anything renders. Mouse
 * handlers then edit speeds, redraw, save and, in Curve mode, push the new target to the fans.
 * _updatingFanControlMode is raised while code itself flips the mode checkboxes.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using CpuTool.Overclock;
using CpuTool.Overclock.FanControl;
using static System.Runtime.InteropServices.JavaScript.JSType;
using ComboBox = System.Windows.Controls.ComboBox;
using Ellipse = System.Windows.Shapes.Ellipse;
using Line = System.Windows.Shapes.Line;
using Point = System.Windows.Point;
using Slider = System.Windows.Controls.Slider;
using UserControl = System.Windows.Controls.UserControl;

namespace CpuTool
{
    public partial class MainWindow
    {
        private void InitializeFanCurveEditor()
        {
            // The flag makes this run once, so a later Loaded does not add a second set of
            // ellipses and labels to the canvas.
            if (_fanCurveEditorInitialized)
            {
                return;
            }

            _fanCurvePointElements.Clear();
            _fanCurveValueLabels.Clear();

            // One draggable dot and one value label are made per curve temperature, so list index
            // i, the Tag and the speed array all refer to the same point.
            for (var i = 0; i < _fanCurveTemperatures.Length; i++)
            {
                var pointElement = new Ellipse
                {
                    Width = 12,
                    Height = 12,
                    StrokeThickness = 2,
                    Cursor = System.Windows.Input.Cursors.SizeNS,
                    Tag = i
                };

                // Resource references, unlike fixed brushes, follow the theme dictionary if it is
                // swapped at runtime.
                pointElement.SetResourceReference(
                    Shape.FillProperty,
                    "HdtRedBrush");

                pointElement.SetResourceReference(
                    Shape.StrokeProperty,
                    "HdtTextBrush");

                // The Tag set above carries the point index to this handler, which starts the
                // drag.
                pointElement.MouseLeftButtonDown +=
                    FanCurvePoint_MouseLeftButtonDown;

                var valueLabel = new TextBlock
                {
                    FontSize = 9,
                    FontWeight = FontWeights.SemiBold,
                    IsHitTestVisible = false
                };

                valueLabel.SetResourceReference(
                    TextBlock.ForegroundProperty,
                    "HdtValueTextBrush");

                _fanCurvePointElements.Add(pointElement);
                _fanCurveValueLabels.Add(valueLabel);

                // Labels are added before their dots, so the later-added dots draw on top where
                // the two overlap.
                FanCurveCanvas.Children.Add(valueLabel);
                FanCurveCanvas.Children.Add(pointElement);
            }

            _fanCurveEditorInitialized = true;
        }

        private void RenderFanCurveEditor()
        {
            // With no layout size yet, the coordinate maths would place every point at zero, so
            // rendering waits for a SizeChanged.
            if (!_fanCurveEditorInitialized ||
                FanCurveCanvas.ActualWidth <= 0 ||
                FanCurveCanvas.ActualHeight <= 0)
            {
                return;
            }

            var canvasWidth = FanCurveCanvas.ActualWidth;
            var canvasHeight = FanCurveCanvas.ActualHeight;
            var points = new PointCollection();

            for (var i = 0; i < _fanCurveTemperatures.Length; i++)
            {
                var x = GetFanCurvePointX(_fanCurveTemperatures[i], canvasWidth);
                var y = GetFanCurvePointY(_fanCurveSpeeds[i], canvasHeight);
                var pointElement = _fanCurvePointElements[i];
                var pointHalfWidth = pointElement.Width / 2.0;
                var pointHalfHeight = pointElement.Height / 2.0;

                // The dot centre is clamped by half its size so the whole dot stays inside the
                // canvas; for a 12 px dot on a 200 px high canvas, a 100% point at y 0 is moved to
                // y 6. Math.Max keeps the upper bound at least the lower one when the canvas is
                // smaller than the dot.
                x = Math.Clamp(
                    x,
                    pointHalfWidth,
                    Math.Max(pointHalfWidth, canvasWidth - pointHalfWidth));

                y = Math.Clamp(
                    y,
                    pointHalfHeight,
                    Math.Max(pointHalfHeight, canvasHeight - pointHalfHeight));

                // The polyline uses the clamped centres, so the line always passes through the
                // drawn dots.
                points.Add(new Point(x, y));

                Canvas.SetLeft(pointElement, x - pointHalfWidth);
                Canvas.SetTop(pointElement, y - pointHalfHeight);

                var valueLabel = _fanCurveValueLabels[i];
                valueLabel.Text = $"{_fanCurveSpeeds[i]}%";
                // Measuring with unlimited space gives the label's natural size, which is needed
                // to centre it before it has been laid out.
                valueLabel.Measure(new Size(
                    double.PositiveInfinity,
                    double.PositiveInfinity));

                var labelLeft =
                    x - valueLabel.DesiredSize.Width / 2.0;

                var labelTop =
                    y - valueLabel.DesiredSize.Height - 8;

                // A label that would rise above the canvas top is flipped to 8 px below its dot
                // instead.
                if (labelTop < 0)
                {
                    labelTop = y + 8;
                }

                // The horizontal clamp stops labels of points near the left or right edge from
                // being cut off; Math.Max again covers a canvas narrower than the label.
                labelLeft = Math.Clamp(
                    labelLeft,
                    0,
                    Math.Max(
                        0,
                        canvasWidth - valueLabel.DesiredSize.Width));

                Canvas.SetLeft(valueLabel, labelLeft);
                Canvas.SetTop(valueLabel, labelTop);
            }

            FanCurvePolyline.Points = points;
        }

        private double GetFanCurvePointX(
            int temperatureCelsius,
            double canvasWidth)
        {
            if (canvasWidth <= 0)
            {
                return 0;
            }

            // The axis is split into seven equal sections: 0–30 °C fills the first one and each
            // further 10 °C up to 90 °C fills one more. For a 700 px canvas, 15 °C maps to 50, 30
            // °C to 100, 60 °C to (1 + 3) × 100 = 400 and 90 °C to 700.
            const double NormalSectionCount = 7.0;

            var normalSectionWidth = canvasWidth / NormalSectionCount;

            // Temperatures at or below zero pin to the left edge and those at or above 90 pin to
            // the right edge, so out-of-range curve temperatures cannot leave the canvas.
            if (temperatureCelsius <= 0)
            {
                return 0;
            }

            if (temperatureCelsius <= 30)
            {
                return (temperatureCelsius / 30.0) * normalSectionWidth;
            }

            if (temperatureCelsius >= 90)
            {
                return canvasWidth;
            }

            var normalSectionIndex =
                1.0 + ((temperatureCelsius - 30) / 10.0);

            return normalSectionIndex * normalSectionWidth;
        }

        private double GetFanCurvePointY(
            int fanSpeedPercent,
            double canvasHeight)
        {
            // Canvas Y grows downward, so 0% maps to the bottom and 100% to the top; on a 200 px
            // canvas 25% gives 200 − 50 = 150. Values outside 0–100 are not clamped here;
            // RenderFanCurveEditor clamps the resulting position.
            var normalizedValue = fanSpeedPercent / 100.0;
            return canvasHeight - (normalizedValue * canvasHeight);
        }

        /// <summary>
        /// This is the inverse of GetFanCurvePointY, for drags: on a 200 px canvas, a mouse Y of 50
        /// gives 1 − 0.25 = 0.75 and so 75%. Mouse positions above or below the canvas are clamped
        /// first, so dragging past an edge holds the speed at 100 or 0.
        /// </summary>
        private int GetFanSpeedFromCanvasY(double mouseY)
        {
            var canvasHeight = FanCurveCanvas.ActualHeight;

            if (canvasHeight <= 0)
            {
                return 0;
            }

            var clampedMouseY = Math.Clamp(
                mouseY,
                0,
                canvasHeight);

            var normalizedValue =
                1.0 - (clampedMouseY / canvasHeight);

            return Math.Clamp(
                (int)Math.Round(normalizedValue * 100.0),
                0,
                100);
        }

        private void FanCurvePoint_MouseLeftButtonDown(
            object sender,
            MouseButtonEventArgs e)
        {
            if (sender is not Ellipse pointElement ||
                pointElement.Tag is not int pointIndex)
            {
                return;
            }

            // A non-negative index marks a drag in progress; the move, button-up and leave
            // handlers all read it.
            _draggedFanCurvePointIndex = pointIndex;
            // Capturing the mouse keeps move events arriving when the cursor slides off the small
            // dot. The dot is a child of the canvas, so those bubbling events still reach the
            // canvas handlers.
            pointElement.CaptureMouse();
            // Marking the press handled stops it from bubbling further up to the canvas and its
            // parents.
            e.Handled = true;
        }

        private void FanCurveCanvas_MouseMove(
            object sender,
            MouseEventArgs e)
        {
            // Checking the button as well as the index ends the work if the release was missed,
            // for example when it happened outside the window.
            if (_draggedFanCurvePointIndex < 0 ||
                e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            var position = e.GetPosition(FanCurveCanvas);
            var fanSpeed = GetFanSpeedFromCanvasY(position.Y);

            _fanCurveSpeeds[_draggedFanCurvePointIndex] = fanSpeed;

            // The curve is kept non-decreasing left to right. Points after the dragged one are
            // raised to at least their left neighbour, and points before it are lowered to at most
            // their right neighbour. Dragging index 1 of [20, 30, 40, 50] to 60 gives [20, 60, 60,
            // 60]; dragging it to 10 instead gives [10, 10, 40, 50].
            for (var i = _draggedFanCurvePointIndex + 1;
                 i < _fanCurveSpeeds.Length;
                 i++)
            {
                if (_fanCurveSpeeds[i] < _fanCurveSpeeds[i - 1])
                {
                    _fanCurveSpeeds[i] =
                        _fanCurveSpeeds[i - 1];
                }
            }

            for (var i = _draggedFanCurvePointIndex - 1;
                 i >= 0;
                 i--)
            {
                if (_fanCurveSpeeds[i] > _fanCurveSpeeds[i + 1])
                {
                    _fanCurveSpeeds[i] =
                        _fanCurveSpeeds[i + 1];
                }
            }

            // Resetting the last-applied speed makes UpdateFanCurveControl send its target even if
            // it equals the value sent before the edit.
            _lastAppliedFanCurveSpeed = -1;

            RenderFanCurveEditor();
            // State is saved on every move event during a drag, not only when the drag ends.
            SaveCurrentFanControlState();

            if (_fanControlMode == FanControlMode.Curve)
            {
                UpdateFanCurveControl();
            }
        }

        private void FanCurveCanvas_MouseLeftButtonUp(
            object sender,
            MouseButtonEventArgs e)
        {
            FinishFanCurvePointDragging();
        }

        private void FanCurveCanvas_MouseLeave(
            object sender,
            MouseEventArgs e)
        {
            // While the button is held, the captured dot keeps receiving input, so leaving the
            // canvas mid-drag does not end it; only a leave with the button up cleans up.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                FinishFanCurvePointDragging();
            }
        }

        private void FanCurveCanvas_Loaded(
            object sender,
            RoutedEventArgs e)
        {
            // The editor and the axis are built on the first Loaded and kept on later ones. The
            // mode visuals are applied again, because a mode loaded earlier found no points to
            // colour.
            InitializeFanCurveEditor();
            InitializeFanCurveTemperatureAxis();
            UpdateFanControlModeVisuals();
            RenderFanCurveEditor();
            RenderFanCurveTemperatureAxis();
        }

        private void FanCurveCanvas_SizeChanged(
            object sender,
            SizeChangedEventArgs e)
        {
            // SizeChanged can come before Loaded, when the axis has no lines to place yet.
            if (!_fanCurveEditorInitialized)
            {
                return;
            }

            RenderFanCurveEditor();
            RenderFanCurveTemperatureAxis();
        }

        private void FinishFanCurvePointDragging()
        {
            // Returns early when no drag is active, because button-up and leave can both fire for
            // one gesture.
            if (_draggedFanCurvePointIndex < 0)
            {
                return;
            }

            var pointElement =
                _fanCurvePointElements[_draggedFanCurvePointIndex];

            if (pointElement.IsMouseCaptured)
            {
                // Capture is released before the index is cleared, because the index is needed to
                // find the dot that holds it.
                pointElement.ReleaseMouseCapture();
            }

            _draggedFanCurvePointIndex = -1;
        }

        private void InitializeFanCurveTemperatureAxis()
        {
            // Either list being non-empty means the axis was already built; this guard stops
            // repeated Loaded events from stacking duplicate lines.
            if (_fanCurveVerticalGridLines.Count > 0 ||
                _fanCurveTemperatureLabels.Count > 0)
            {
                return;
            }

            // These temperatures must match, in order, the arrays in
            // RenderFanCurveTemperatureAxis, which reaches the lines and labels by index.
            var gridlineTemperatures = new[]
            {
                0,
                30,
                40,
                50,
                60,
                70,
                80,
                90
            };

            foreach (var temperature in gridlineTemperatures)
            {
                var gridLine = new Line
                {
                    StrokeThickness = 1,
                    IsHitTestVisible = false
                };

                gridLine.SetResourceReference(
                    Shape.StrokeProperty,
                    "HdtGraphGridBrush");

                _fanCurveVerticalGridLines.Add(gridLine);
                FanCurveVerticalGridCanvas.Children.Add(gridLine);

                // The 0 °C line marks the graph's left edge and gets no label, so there are eight
                // lines but only seven labels.
                if (temperature == 0)
                {
                    continue;
                }

                var temperatureLabel = new TextBlock
                {
                    Text = $"{temperature}°C",
                    FontSize = 9,
                    IsHitTestVisible = false
                };

                temperatureLabel.SetResourceReference(
                    TextBlock.ForegroundProperty,
                    "HdtMutedTextBrush");

                _fanCurveTemperatureLabels.Add(temperatureLabel);
                FanCurveTemperatureAxisCanvas.Children.Add(temperatureLabel);
            }
        }

        private void LoadSavedFanControlStateToUi()
        {
            // Saved values are clamped to 0–100 so a hand-edited or damaged state file cannot push
            // the slider or the fans out of range.
            var savedManualSpeed =
                Math.Clamp(
                    _fanControlState.ManualSpeedPercent,
                    0,
                    100);

            FanSpeedSlider.Value = savedManualSpeed;
            FanSpeedInputTextBox.Text =
                savedManualSpeed.ToString();

            // A saved curve is used only when it has exactly one speed per curve temperature;
            // otherwise the current speeds are kept. Each value is clamped on its own and the
            // order between points is not rechecked.
            if (_fanControlState.CurveSpeeds != null &&
                _fanControlState.CurveSpeeds.Length ==
                _fanCurveSpeeds.Length)
            {
                for (var i = 0;
                     i < _fanCurveSpeeds.Length;
                     i++)
                {
                    _fanCurveSpeeds[i] = Math.Clamp(
                        _fanControlState.CurveSpeeds[i],
                        0,
                        100);
                }
            }

            // The flag is raised while the checkboxes are set from the saved state, so checkbox
            // Changed handlers that test it return early instead of treating this as a user
            // choice.
            _updatingFanControlMode = true;

            switch (_fanControlState.Mode)
            {
                case "Curve":
                    _fanControlMode = FanControlMode.Curve;

                    FanAutoCheckBox.IsChecked = false;
                    FanCurveCheckBox.IsChecked = true;
                    FanSpeedValueText.Text = $"{savedManualSpeed}%";
                    break;

                case "Manual":
                    _fanControlMode = FanControlMode.Manual;

                    FanAutoCheckBox.IsChecked = false;
                    FanCurveCheckBox.IsChecked = false;
                    FanSpeedValueText.Text = $"{savedManualSpeed}%";
                    break;

                // Any mode string other than "Curve" or "Manual", including a missing one, falls
                // back to Auto.
                default:
                    _fanControlMode = FanControlMode.Auto;

                    FanAutoCheckBox.IsChecked = true;
                    FanCurveCheckBox.IsChecked = false;
                    FanSpeedValueText.Text = "Auto";
                    break;
            }

            _updatingFanControlMode = false;
            // Resetting the last-applied speed makes the next curve update send a speed even if it
            // matches one sent before the load.
            _lastAppliedFanCurveSpeed = -1;

            RenderFanCurveEditor();
            UpdateFanControlModeVisuals();
        }

        private void RenderFanCurveTemperatureAxis()
        {
            // The axis canvas width is checked as well, because labels measured against a
            // zero-width axis would be placed wrongly.
            if (FanCurveCanvas.ActualWidth <= 0 ||
                FanCurveCanvas.ActualHeight <= 0 ||
                FanCurveTemperatureAxisCanvas.ActualWidth <= 0)
            {
                return;
            }

            var gridlineTemperatures = new[]
            {
                0,
                30,
                40,
                50,
                60,
                70,
                80,
                90
            };

            var graphWidth = FanCurveCanvas.ActualWidth;
            var graphHeight = FanCurveCanvas.ActualHeight;

            for (var i = 0; i < gridlineTemperatures.Length; i++)
            {
                // Using the same mapping as the curve points keeps each grid line under the points
                // at its temperature.
                var x = GetFanCurvePointX(
                    gridlineTemperatures[i],
                    graphWidth);

                var gridLine = _fanCurveVerticalGridLines[i];
                gridLine.X1 = x;
                gridLine.X2 = x;
                gridLine.Y1 = 0;
                gridLine.Y2 = graphHeight;
            }

            var labelTemperatures = new[]
            {
                30,
                40,
                50,
                60,
                70,
                80,
                90
            };

            for (var i = 0; i < labelTemperatures.Length; i++)
            {
                var temperature = labelTemperatures[i];
                var label = _fanCurveTemperatureLabels[i];

                label.Measure(new Size(
                    double.PositiveInfinity,
                    double.PositiveInfinity));

                var labelX = GetFanCurvePointX(
                    temperature,
                    graphWidth);

                var labelLeft =
                    labelX - (label.DesiredSize.Width / 2.0);

                // The 90 °C label sits at the right edge, so centring it would push half of it off
                // the graph; it is right-aligned instead. With a 700 px graph and a 24 px label it
                // goes to 676 rather than 688.
                if (temperature == 90)
                {
                    labelLeft =
                        graphWidth - label.DesiredSize.Width;
                }

                // Math.Max stops a centred label near the left edge from starting at a negative
                // position.
                Canvas.SetLeft(
                    label,
                    Math.Max(0, labelLeft));

                Canvas.SetTop(label, 0);
            }
        }

        private void FanCurveCheckBox_Changed(
    object sender,
    RoutedEventArgs e)
        {
            // Checkbox events can fire while the window's XAML is still loading, before the later
            // named controls are assigned; the null checks skip those calls.
            if (FanAutoCheckBox == null ||
                FanSpeedSlider == null ||
                FanSpeedValueText == null)
            {
                return;
            }

            if (_updatingFanControlMode)
            {
                return;
            }

            // The curve checkbox wins over the auto checkbox. When both are clear the mode becomes
            // Manual, and the current slider speed is sent to the fans right away. Auto hands the
            // fans back to the driver.
            if (FanCurveCheckBox.IsChecked == true)
            {
                // Unchecking Auto raises its own Changed event; the flag makes that nested call
                // return early so this branch decides the mode alone.
                _updatingFanControlMode = true;
                FanAutoCheckBox.IsChecked = false;
                _updatingFanControlMode = false;

                _fanControlMode = FanControlMode.Curve;
                // Resetting the last-applied speed makes the next UpdateFanCurveControl send a
                // speed at once on entering Curve mode.
                _lastAppliedFanCurveSpeed = -1;
            }
            else if (FanAutoCheckBox.IsChecked == true)
            {
                _fanControlMode = FanControlMode.Auto;
                RestoreGpuFanAuto();
            }
            else
            {
                _fanControlMode = FanControlMode.Manual;

                FanSpeedSlider.IsEnabled = true;
                FanSpeedValueText.Text =
                    $"{(int)Math.Round(FanSpeedSlider.Value)}%";

                if (FanSpeedInputTextBox != null)
                {
                    FanSpeedInputTextBox.Text =
                        ((int)Math.Round(FanSpeedSlider.Value)).ToString();
                }

                ApplyManualFanSpeed();
            }

            // The slider stays enabled in every mode, so grabbing it can always switch to Manual
            // through the preview handler.
            FanSpeedSlider.IsEnabled = true;

            if (_fanControlMode == FanControlMode.Auto)
            {
                FanSpeedValueText.Text = "Auto";
            }
            else
            {
                FanSpeedValueText.Text =
                    $"{(int)Math.Round(FanSpeedSlider.Value)}%";
            }

            UpdateFanControlModeVisuals();
            SaveCurrentFanControlState();
        }

        private void FanSpeedSlider_PreviewMouseLeftButtonDown(
    object sender,
    MouseButtonEventArgs e)
        {
            // In Manual mode the slider behaves normally; in the other modes pressing it first
            // changes the mode.
            if (_fanControlMode == FanControlMode.Manual)
            {
                return;
            }

            // The flag keeps the checkbox handlers from reacting while both boxes are cleared
            // here.
            _updatingFanControlMode = true;

            FanAutoCheckBox.IsChecked = false;
            FanCurveCheckBox.IsChecked = false;

            _updatingFanControlMode = false;

            // Nothing is sent or saved here; the slider's ValueChanged handler does both once the
            // value actually moves, now that the mode is Manual.
            _fanControlMode = FanControlMode.Manual;

            FanSpeedSlider.IsEnabled = true;

            FanSpeedValueText.Text =
                $"{(int)Math.Round(FanSpeedSlider.Value)}%";

            UpdateFanControlModeVisuals();
        }

        private void FanSpeedSlider_ValueChanged(
            object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            // Loading the fan limits sets the range, which can move the value without a user
            // choice.
            if (_isUpdatingOverclockControls)
            {
                return;
            }

            var fanSpeed = (int)Math.Round(e.NewValue);

            // The text box mirrors the slider in every mode, even when the speed is not sent to
            // the fans.
            if (FanSpeedInputTextBox != null)
            {
                FanSpeedInputTextBox.Text = fanSpeed.ToString();
            }

            // Only Manual mode sends the slider to the fans; the preview handler switches to it
            // when the slider is grabbed.
            if (_fanControlMode != FanControlMode.Manual)
            {
                return;
            }

            ApplyManualFanSpeed();
            SaveCurrentFanControlState();
        }

        private void UpdateFanControlModeVisuals()
        {
            // Only the look changes here: Curve mode highlights the curve and its points, while
            // Auto and Manual highlight the speed readout.
            var isAutoMode =
    _fanControlMode == FanControlMode.Auto;

            var isManualMode =
                _fanControlMode == FanControlMode.Manual;

            var isCurveMode =
                _fanControlMode == FanControlMode.Curve;

            FanCurveModeText.SetResourceReference(
                TextBlock.ForegroundProperty,
                isCurveMode
                    ? "HdtValueTextBrush"
                    : "HdtMutedTextBrush");

            FanCurveGraphBorder.SetResourceReference(
                Border.BorderBrushProperty,
                isCurveMode
                    ? "HdtRedBrush"
                    : "HdtSoftBorderBrush");

            FanSpeedValueText.SetResourceReference(
                TextBlock.ForegroundProperty,
                isAutoMode || isManualMode
                    ? "HdtValueTextBrush"
                    : "HdtMutedTextBrush");

            foreach (var pointElement in _fanCurvePointElements)
            {
                pointElement.SetResourceReference(
                    Shape.FillProperty,
                    isCurveMode
                        ? "HdtRedBrush"
                        : "HdtTextBrush");

                pointElement.SetResourceReference(
                    Shape.StrokeProperty,
                    isCurveMode
                        ? "HdtTextBrush"
                        : "HdtMutedTextBrush");
            }

            // Outside Curve mode the curve stays visible but is dimmed to 65% opacity.
            FanCurveCanvas.Opacity =
                isCurveMode
                    ? 1.0
                    : 0.65;
        }

        private void UpdateFanCurveControl()
        {
            // Leaving Curve mode clears the last-applied speed so that returning to Curve later
            // sends a speed straight away.
            if (_fanControlMode != FanControlMode.Curve)
            {
                _lastAppliedFanCurveSpeed = -1;
                return;
            }

            // A negative or NaN temperature means no usable reading, so the fans keep their
            // current speed.
            if (gpuCoreTempValue < 0 ||
                double.IsNaN(gpuCoreTempValue))
            {
                return;
            }

            var targetFanSpeed =
                GetFanCurveSpeedForTemperature(
                    gpuCoreTempValue);

            targetFanSpeed = Math.Clamp(
                targetFanSpeed,
                0,
                100);

            // A speed already sent is not sent again, which avoids a driver call on every
            // temperature sample that maps to the same curve value.
            if (targetFanSpeed == _lastAppliedFanCurveSpeed)
            {
                return;
            }

            switch (_activeOverclockGpuVendor)
            {
                case OverclockGpuVendor.Nvidia:
                    {
                        if (_nvidiaGpuControl == null)
                        {
                            return;
                        }

                        // A fan count of zero is read as "not yet known" and a read is tried; if
                        // it fails, nothing is sent this time and the next update tries again.
                        if (_nvidiaGpuControl.FanCount == 0)
                        {
                            if (!_nvidiaGpuControl
                                .TryGetFanCount(
                                    out _,
                                    out _))
                            {
                                return;
                            }
                        }

                        for (uint fanIndex = 0;
                             fanIndex < _nvidiaGpuControl.FanCount;
                             fanIndex++)
                        {
                            // On the first fan that fails, the method returns before recording the
                            // speed, so the next call retries every fan. Errors on this path are
                            // not shown to the user.
                            if (!_nvidiaGpuControl
                                .TrySetFanSpeedRuntime(
                                    fanIndex,
                                    (uint)targetFanSpeed,
                                    out _))
                            {
                                return;
                            }
                        }

                        break;
                    }

                case OverclockGpuVendor.Amd:
                    {
                        if (_amdGpuControl == null ||
                            !_amdGpuControl.SupportsFanTuning)
                        {
                            return;
                        }

                        if (!_amdGpuControl
                            .TrySetFanSpeedPercent(
                                targetFanSpeed,
                                out _))
                        {
                            return;
                        }

                        break;
                    }

                default:
                    return;
            }

            // The speed is recorded only after the active vendor branch finishes without failing.
            _lastAppliedFanCurveSpeed =
                targetFanSpeed;
        }

        private bool ApplyManualFanSpeed()
        {
            // Returns false outside Manual mode, so callers can invoke it whenever the slider
            // moves without checking the mode.
            if (_fanControlMode != FanControlMode.Manual)
            {
                return false;
            }

            // The slider value is rounded and clamped to 0–100, since the fan setters take whole
            // percentages.
            var requestedFanSpeed =
                Math.Clamp(
                    (int)Math.Round(FanSpeedSlider.Value),
                    0,
                    100);

            switch (_activeOverclockGpuVendor)
            {
                case OverclockGpuVendor.Nvidia:
                    {
                        if (_nvidiaGpuControl == null)
                        {
                            return false;
                        }

                        if (_nvidiaGpuControl.FanCount == 0)
                        {
                            if (!_nvidiaGpuControl.TryGetFanCount(
                                    out _,
                                    out var fanCountError))
                            {
                                // Unlike the curve path, manual failures are reported with the
                                // error text from the control.
                                ShowOverclockError(
                                    "Failed to read the number of GPU fans.",
                                    fanCountError);

                                return false;
                            }
                        }

                        for (uint fanIndex = 0;
                             fanIndex < _nvidiaGpuControl.FanCount;
                             fanIndex++)
                        {
                            if (!_nvidiaGpuControl.TrySetFanSpeed(
                                    fanIndex,
                                    (uint)requestedFanSpeed,
                                    out var fanSpeedError))
                            {
                                // Fans before the failing index keep the new speed and the rest
                                // are not tried, so fans can be left at mixed speeds.
                                ShowOverclockError(
                                    $"Failed to apply the speed for GPU fan {fanIndex}.",
                                    fanSpeedError);

                                return false;
                            }
                        }

                        break;
                    }

                case OverclockGpuVendor.Amd:
                    {
                        if (_amdGpuControl == null ||
                            !_amdGpuControl.SupportsFanTuning)
                        {
                            return false;
                        }

                        if (!_amdGpuControl.TrySetFanSpeedPercent(
                                requestedFanSpeed,
                                out var fanSpeedError))
                        {
                            ShowOverclockError(
                                "Failed to apply the GPU fan speed.",
                                fanSpeedError);

                            return false;
                        }

                        break;
                    }

                default:
                    return false;
            }

            // The readout is updated only when every fan accepted the speed.
            FanSpeedValueText.Text =
                $"{requestedFanSpeed}%";

            return true;
        }

        private void CoreClockInputTextBox_KeyDown(
            object sender,
            KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Text that does not parse as a number in the current culture is replaced by the
            // slider's rounded value, and the slider is left unchanged.
            if (!double.TryParse(
                    CoreClockInputTextBox.Text,
                    out var enteredValue))
            {
                CoreClockInputTextBox.Text =
                    ((int)Math.Round(CoreClockSlider.Value))
                        .ToString();

                e.Handled = true;
                return;
            }

            // Entries are clamped to the slider's own range; with a range of 0 to 500, typing 750
            // sets 500.
            var clampedValue = Math.Clamp(
                enteredValue,
                CoreClockSlider.Minimum,
                CoreClockSlider.Maximum);

            // The slider keeps the exact clamped value while the box shows it rounded, so typing
            // 12.6 stores 12.6 and shows 13.
            CoreClockSlider.Value = clampedValue;
            CoreClockInputTextBox.Text =
                ((int)Math.Round(clampedValue))
                .ToString();

            // Clearing focus gives the user a sign that the entry was accepted and stops further
            // keys from editing the box.
            Keyboard.ClearFocus();
            e.Handled = true;
        }

        /// <summary>
        /// Reads the typed value if it parses, otherwise the current slider value, clamps it to the
        /// slider range, and writes it back to both controls. The rounded whole number is returned,
        /// so the caller gets the same value the text box shows.
        /// </summary>
        private int GetValueFromInputOrSlider(
    TextBox inputTextBox,
    Slider slider)
        {
            var value = slider.Value;

            if (double.TryParse(
                    inputTextBox.Text,
                    out var enteredValue))
            {
                value = Math.Clamp(
                    enteredValue,
                    slider.Minimum,
                    slider.Maximum);
            }

            slider.Value = value;

            var roundedValue =
                (int)Math.Round(value);

            inputTextBox.Text =
                roundedValue.ToString();

            return roundedValue;
        }

        /// <summary>
        /// This follows the same Enter, parse, clamp and write-back steps as the core clock box,
        /// using the memory clock slider's range.
        /// </summary>
        private void MemoryClockInputTextBox_KeyDown(
    object sender,
    KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            if (!double.TryParse(
                    MemoryClockInputTextBox.Text,
                    out var enteredValue))
            {
                MemoryClockInputTextBox.Text =
                    ((int)Math.Round(MemoryClockSlider.Value))
                        .ToString();

                e.Handled = true;
                return;
            }

            var clampedValue = Math.Clamp(
                enteredValue,
                MemoryClockSlider.Minimum,
                MemoryClockSlider.Maximum);

            MemoryClockSlider.Value = clampedValue;

            MemoryClockInputTextBox.Text =
                ((int)Math.Round(clampedValue))
                .ToString();

            Keyboard.ClearFocus();
            e.Handled = true;
        }

        /// <summary>
        /// The voltage box follows the same steps, and the shown value is rounded to a whole number
        /// just like the clock boxes.
        /// </summary>
        private void VoltageInputTextBox_KeyDown(
            object sender,
            KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            if (!double.TryParse(
                    VoltageInputTextBox.Text,
                    out var enteredValue))
            {
                VoltageInputTextBox.Text =
                    ((int)Math.Round(VoltageSlider.Value))
                        .ToString();

                e.Handled = true;
                return;
            }

            var clampedValue = Math.Clamp(
                enteredValue,
                VoltageSlider.Minimum,
                VoltageSlider.Maximum);

            VoltageSlider.Value = clampedValue;

            VoltageInputTextBox.Text =
                ((int)Math.Round(clampedValue))
                .ToString();

            Keyboard.ClearFocus();
            e.Handled = true;
        }

        /// <summary>
        /// The power limit box follows the same steps, clamped to the power limit slider's range.
        /// </summary>
        private void PowerLimitInputTextBox_KeyDown(
            object sender,
            KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            if (!double.TryParse(
                    PowerLimitInputTextBox.Text,
                    out var enteredValue))
            {
                PowerLimitInputTextBox.Text =
                    ((int)Math.Round(PowerLimitSlider.Value))
                        .ToString();

                e.Handled = true;
                return;
            }

            var clampedValue = Math.Clamp(
                enteredValue,
                PowerLimitSlider.Minimum,
                PowerLimitSlider.Maximum);

            PowerLimitSlider.Value = clampedValue;

            PowerLimitInputTextBox.Text =
                ((int)Math.Round(clampedValue))
                .ToString();

            Keyboard.ClearFocus();
            e.Handled = true;
        }

        private void FanSpeedInputTextBox_KeyDown(
            object sender,
            KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            if (!double.TryParse(
                    FanSpeedInputTextBox.Text,
                    out var enteredValue))
            {
                FanSpeedInputTextBox.Text =
                    ((int)Math.Round(FanSpeedSlider.Value))
                        .ToString();

                e.Handled = true;
                return;
            }

            // Fan speed is clamped to a fixed 0–100 rather than the slider's range, and typing a
            // speed always switches to Manual mode.
            var fanSpeed = Math.Clamp(
                (int)Math.Round(enteredValue),
                0,
                100);

            _updatingFanControlMode = true;

            FanAutoCheckBox.IsChecked = false;
            FanCurveCheckBox.IsChecked = false;

            _updatingFanControlMode = false;

            // The mode becomes Manual before the slider value is set, so the ValueChanged handler
            // raised by that change already sends the speed.
            _fanControlMode =
                FanControlMode.Manual;

            FanSpeedSlider.IsEnabled = true;

            FanSpeedSlider.Value = fanSpeed;
            FanSpeedInputTextBox.Text =
                fanSpeed.ToString();

            FanSpeedValueText.Text =
                $"{fanSpeed}%";

            UpdateFanControlModeVisuals();
            // The explicit call also covers a typed value equal to the current slider value, where
            // ValueChanged does not fire.
            ApplyManualFanSpeed();
            SaveCurrentFanControlState();

            Keyboard.ClearFocus();
            e.Handled = true;
        }

        private void SaveCurrentFanControlState()
        {
            // The mode is stored as text and read back by LoadSavedFanControlStateToUi, which
            // turns any unknown text into Auto.
            _fanControlState.Mode =
                _fanControlMode switch
                {
                    FanControlMode.Auto => "Auto",
                    FanControlMode.Manual => "Manual",
                    FanControlMode.Curve => "Curve",
                    _ => "Auto"
                };

            _fanControlState.ManualSpeedPercent =
                Math.Clamp(
                    (int)Math.Round(
                        FanSpeedSlider.Value),
                    0,
                    100);

            // A copy is stored so later drags change only _fanCurveSpeeds and not the saved state
            // until the next save.
            _fanControlState.CurveSpeeds =
                (int[])_fanCurveSpeeds.Clone();

            _fanControlState.Save();
        }

        private async void CpuStressButton_Click(object sender, RoutedEventArgs e)
        {
            var confirmWindow = new ThemedMessageDialog(
                        "CPU Stress Test Warning",
                         "This stress test will place a sustained high load on your CPU.\n\n" +
                         "Make sure your cooling system is working properly before continuing.",
                          "START",
                           isConfirmation: true)
            {
                Owner = this
            };

            // ShowDialog blocks until the warning is closed; only a confirmed choice starts the
            // load.
            confirmWindow.ShowDialog();

            if (!confirmWindow.Confirmed)
                return;

            int coreCount = (int)CpuStressCoreSlider.Value;
            int durationSeconds = GetStressDurationSecondsFromPanel();
            cpuStressIsExtreme = false;

            // The stopwatch and display timer start before the engine so the elapsed time covers
            // the whole run.
            stressStopwatch.Restart();
            StressTimerText.Text = "00:00:00";
            stressTimer.Start();

            cpuStressEngine.StartStandard(coreCount);

            // Any earlier duration wait is cancelled so its handler returns instead of later
            // stopping this newer run.
            cpuStressDurationCts?.Cancel();
            cpuStressDurationCts?.Dispose();
            cpuStressDurationCts = new CancellationTokenSource();

            try
            {
                // The handler yields here, so the UI stays responsive during the run. Cancelling
                // the token makes Task.Delay throw TaskCanceledException, which ends this handler
                // quietly and leaves the engine to whoever cancelled it.
                await Task.Delay(
                    TimeSpan.FromSeconds(durationSeconds),
                    cpuStressDurationCts.Token);
            }
            catch (TaskCanceledException)
            {
                return;
            }

            // If the engine was stopped elsewhere while waiting, the result dialog is skipped.
            if (!cpuStressEngine.IsRunning)
            {
                return;
            }

            cpuStressEngine.Stop();
            stressTimer.Stop();
            stressStopwatch.Stop();

            // The second argument is false for the standard run; the dialog gets the measured
            // elapsed time, not the requested duration.
            var resultDialog = new CpuStressResultDialog(false, false, stressStopwatch.Elapsed)
            {
                Owner = this
            };

            resultDialog.ShowDialog();
        }

        private async void CpuExtremeStressButton_Click(object sender, RoutedEventArgs e)
        {
            var confirmWindow = new ThemedMessageDialog(
                        "CPU Extreme Stress Test Warning",
                         "This stress test will place a sustained high load on your CPU.\n\n" +
                         "Make sure your cooling system is working properly before continuing.",
                          "START",
                           isConfirmation: true)
            {
                Owner = this
            };

            confirmWindow.ShowDialog();

            if (!confirmWindow.Confirmed)
                return;

            // The extreme run uses the same core count and duration panel as the standard run, and
            // marks cpuStressIsExtreme for the rest of the window.
            int coreCount = (int)CpuStressCoreSlider.Value;
            int durationSeconds = GetStressDurationSecondsFromPanel();
            cpuStressIsExtreme = true;

            stressStopwatch.Restart();
            StressTimerText.Text = "00:00:00";
            stressTimer.Start();

            cpuStressEngine.StartExtreme(coreCount);

            // As in the standard run, a still-pending wait from an earlier run is cancelled so it
            // cannot stop this one.
            cpuStressDurationCts?.Cancel();
            cpuStressDurationCts?.Dispose();
            cpuStressDurationCts = new CancellationTokenSource();

            try
            {
                await Task.Delay(
                    TimeSpan.FromSeconds(durationSeconds),
                    cpuStressDurationCts.Token);
            }
            catch (TaskCanceledException)
            {
                return;
            }

            // A run stopped before its duration ended gets no result dialog from this handler.
            if (!cpuStressEngine.IsRunning)
            {
                return;
            }

            cpuStressEngine.Stop();
            stressTimer.Stop();
            stressStopwatch.Stop();

            // The true second argument marks the result as coming from the extreme run.
            var resultDialog = new CpuStressResultDialog(false, true, stressStopwatch.Elapsed)
            {
                Owner = this
            };

            resultDialog.ShowDialog();
        }

        /// <summary>
        /// The path is under the user's local application data folder and is rebuilt on each
        /// access.
        /// </summary>
        private static string BoardFanStateFilePath =>
            System.IO.Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "HDT Lite",
                "board_fan_control_state.json");
    }
}
