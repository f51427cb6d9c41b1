/*
 * Defines the main window's skins. Each Apply method sets the layout flag and skin name, then
 * stores one palette of fonts, solid, gradient or image brushes and two drop-shadow effects under
 * fixed resource keys in the window's Resources. Each then copies a shared list of those keys to
 * the application's resources. A skin menu click passes a fixed index to ApplySkin, then clears
 * and rebuilds the sensor and system information sections, because those elements took copies of
 * the old brushes when they were built. UpdateSkinMenuChecks maps the same indices 0 to 11 to the
 * menu items, so the numbers in the click handlers and in that method must agree.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Text.Json;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using LibreHardwareMonitor.Hardware;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Vector = System.Windows.Vector;

namespace CpuTool
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Sets the two layout values, two fonts, the text, accent, border and surface brushes, the
        /// fan-graph field and two effects, then publishes the shared keys. Each key is replaced
        /// with a new object rather than changed in place, so brushes handed out under an earlier
        /// skin keep their old colours.
        /// </summary>
        private void ApplySunsetNavySkin()
        {
            // Every shown skin except ApplyZeroGravitySkin clears this flag, so a layout that skin
            // switches on is switched off by whichever skin is applied next.
            _zeroGravityLayout = false;
            _activeSkinName = "SunsetNavy";
            // The fonts are stored only on the window. SyncThemeResourcesToApplication's key list
            // leaves out HdtMainFont and HdtSectionFont, so they never reach the application
            // resources.
            Resources["HdtMainFont"] = new System.Windows.Media.FontFamily("Segoe UI");
            Resources["HdtSectionFont"] = new System.Windows.Media.FontFamily("Impact");
            Resources["HdtTextBrush"] = HdtSolid("#F4EBCB");
            Resources["HdtMutedTextBrush"] = HdtSolid("#AFA78C");
            Resources["HdtValueTextBrush"] = HdtSolid("#FFD84A");
            // HdtFanGraphBrush and the _fanGraphBrush field are separate values and can differ;
            // here they are #FFE45C and #FFD400. Neither is in the sync key list, so both reach
            // only this window and the code that reads the field.
            Resources["HdtFanGraphBrush"] = HdtSolid("#FFE45C");
            _fanGraphBrush = HdtSolid("#FFD400");
            Resources["HdtRedBrush"] = HdtSolid("#D6A900");
            Resources["HdtRedDimBrush"] = HdtSolid("#A78300");
            Resources["HdtRedDarkBrush"] = HdtSolid("#594700");
            Resources["HdtWakeButtonBrush"] = HdtSolid("#FFD400");
            Resources["HdtWakeButtonBorderBrush"] = HdtSolid("#FFE66D");
            Resources["HdtSoftBorderBrush"] = HdtSolid("#263852");
            Resources["HdtGraphGridBrush"] = HdtSolid("#18283D");
            Resources["HdtMaxBoxBrush"] = HdtSolid("#101D2C");
            // Three colours with false give a diagonal from the top-left to the bottom-right
            // corner, with the middle colour at 55 percent. The surface brushes use this form,
            // while the top bar and the button states pass null and true for a two-colour fade
            // from top to bottom.
            Resources["HdtWindowBrush"] = CreateLinearBrush("#050B14", "#091524", "#06101D", false);
            Resources["HdtTopBrush"] = CreateLinearBrush("#15263D", "#081321", null, true);
            Resources["HdtPanelBrush"] = CreateLinearBrush("#102039", "#091526", "#0D1B30", false);
            Resources["HdtCardBrush"] = CreateLinearBrush("#12233D", "#0A1728", "#0E1D32", false);
            Resources["HdtHeaderCardBrush"] = CreateLinearBrush("#0D192B", "#172B46", "#091421", false);
            Resources["HdtRowBrush"] = CreateLinearBrush("#102139", "#0A1728", "#0E1C31", false);
            Resources["HdtButtonBrush"] = CreateLinearBrush("#9B7800", "#4F3D00", null, true);
            Resources["HdtButtonHoverBrush"] = CreateLinearBrush("#C99C00", "#725800", null, true);
            Resources["HdtButtonPressedBrush"] = CreateLinearBrush("#493800", "#241C00", null, true);
            Resources["HdtGraphBrush"] = HdtSolid("#081421");
            // Direction is not set, so the panel shadow falls in DropShadowEffect's default
            // direction, 2 units out and blurred over 18.
            Resources["HdtPanelShadow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(0, 4, 12),
                BlurRadius = 18,
                ShadowDepth = 2,
                Opacity = 0.72
            };
            // ShadowDepth 0 centres the blur behind the element as a halo rather than an offset
            // shadow. The colour 255,212,0 equals #FFD400, the value of _fanGraphBrush and the
            // wake button, so the halo matches the accent.
            Resources["HdtRedGlow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(255, 212, 0),
                BlurRadius = 16,
                ShadowDepth = 0,
                Opacity = 0.34
            };
            // Must stay the last step because it copies the values present at the moment of the
            // call. A key written after it would change this window but not the application
            // resources.
            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// Same key set as ApplySunsetNavySkin with a cyan palette; only the values, the order of
        /// the assignments and the shadow colour differ. The final sync call has the same ordering
        /// rule.
        /// </summary>
        private void ApplyArcticCyanSkin()
        {
            _zeroGravityLayout = false;
            _activeSkinName = "ArcticCyan";
            Resources["HdtMainFont"] = new System.Windows.Media.FontFamily("Segoe UI");
            Resources["HdtSectionFont"] = new System.Windows.Media.FontFamily("Impact");
            Resources["HdtTextBrush"] = HdtSolid("#EAF4F8");
            Resources["HdtMutedTextBrush"] = HdtSolid("#91A5B0");
            Resources["HdtValueTextBrush"] = HdtSolid("#72D9FF");
            Resources["HdtFanGraphBrush"] = HdtSolid("#4CC9FF");
            _fanGraphBrush = HdtSolid("#00BFFF");
            Resources["HdtRedBrush"] = HdtSolid("#087EA4");
            Resources["HdtRedDimBrush"] = HdtSolid("#0B5E7D");
            Resources["HdtRedDarkBrush"] = HdtSolid("#083B50");
            Resources["HdtSoftBorderBrush"] = HdtSolid("#27434F");
            Resources["HdtGraphGridBrush"] = HdtSolid("#18313B");
            Resources["HdtMaxBoxBrush"] = HdtSolid("#10262F");
            Resources["HdtWakeButtonBrush"] = HdtSolid("#00BFFF");
            Resources["HdtWakeButtonBorderBrush"] = HdtSolid("#55D9FF");
            Resources["HdtWindowBrush"] = CreateLinearBrush("#050A0D", "#0A151B", "#071116", false);
            Resources["HdtTopBrush"] = CreateLinearBrush("#14262E", "#081217", null, true);
            Resources["HdtPanelBrush"] = CreateLinearBrush("#102129", "#091419", "#0D1B21", false);
            Resources["HdtCardBrush"] = CreateLinearBrush("#11252D", "#0A171C", "#0E1D23", false);
            Resources["HdtHeaderCardBrush"] = CreateLinearBrush("#0B171C", "#17303A", "#081217", false);
            Resources["HdtRowBrush"] = CreateLinearBrush("#102229", "#0A171C", "#0D1C22", false);
            Resources["HdtButtonBrush"] = CreateLinearBrush("#0E6685", "#08384B", null, true);
            Resources["HdtButtonHoverBrush"] = CreateLinearBrush("#138EB6", "#09516B", null, true);
            Resources["HdtButtonPressedBrush"] = CreateLinearBrush("#094156", "#05242F", null, true);
            Resources["HdtGraphBrush"] = HdtSolid("#081419");
            // Colors.Black at opacity 0.7. Direction is again left at its default, so the shadow
            // sits like the SunsetNavy one.
            Resources["HdtPanelShadow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                BlurRadius = 18,
                ShadowDepth = 2,
                Opacity = 0.7
            };
            // 0,191,255 is #00BFFF, the same colour as _fanGraphBrush and HdtWakeButtonBrush in
            // this skin, so the halo matches the accent.
            Resources["HdtRedGlow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(0, 191, 255),
                BlurRadius = 16,
                ShadowDepth = 0,
                Opacity = 0.30
            };
            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// The only shown skin that sets _zeroGravityLayout to true. The flag stays set until
        /// another skin clears it. Its fonts are the Bahnschrift family instead of Segoe UI and
        /// Impact.
        /// </summary>
        private void ApplyZeroGravitySkin()
        {
            _zeroGravityLayout = true;
            _activeSkinName = "ZeroGravity";
            Resources["HdtMainFont"] = new System.Windows.Media.FontFamily("Bahnschrift");
            Resources["HdtSectionFont"] = new System.Windows.Media.FontFamily("Bahnschrift SemiCondensed");
            Resources["HdtTextBrush"] = HdtSolid("#EEF0FA");
            Resources["HdtMutedTextBrush"] = HdtSolid("#969BAD");
            Resources["HdtValueTextBrush"] = HdtSolid("#C4B8FF");
            Resources["HdtFanGraphBrush"] = HdtSolid("#B7A7FF");
            _fanGraphBrush = HdtSolid("#A58BFF");
            Resources["HdtRedBrush"] = HdtSolid("#9278FF");
            Resources["HdtRedDimBrush"] = HdtSolid("#6253A8");
            Resources["HdtRedDarkBrush"] = HdtSolid("#27213F");
            Resources["HdtWakeButtonBrush"] = HdtSolid("#A58BFF");
            Resources["HdtWakeButtonBorderBrush"] = HdtSolid("#C8BBFF");
            Resources["HdtSoftBorderBrush"] = HdtSolid("#36394A");
            Resources["HdtGraphGridBrush"] = HdtSolid("#272A38");
            Resources["HdtMaxBoxBrush"] = HdtSolid("#1A1B26");
            Resources["HdtWindowBrush"] = CreateLinearBrush("#08090F", "#11121B", "#090A11", false);
            Resources["HdtTopBrush"] = CreateLinearBrush("#181A26", "#0C0D14", null, true);
            Resources["HdtPanelBrush"] = CreateLinearBrush("#181A25", "#10111A", "#151721", false);
            Resources["HdtCardBrush"] = CreateLinearBrush("#20222E", "#151720", "#1B1D28", false);
            Resources["HdtHeaderCardBrush"] = CreateLinearBrush("#252837", "#181A25", "#11131B", false);
            Resources["HdtRowBrush"] = CreateLinearBrush("#20222D", "#181A23", "#1D1F2A", false);
            Resources["HdtButtonBrush"] = CreateLinearBrush("#35314D", "#211E32", null, true);
            Resources["HdtButtonHoverBrush"] = CreateLinearBrush("#51486F", "#2D2941", null, true);
            Resources["HdtButtonPressedBrush"] = CreateLinearBrush("#29253A", "#17151F", null, true);
            Resources["HdtGraphBrush"] = HdtSolid("#0C0E15");
            // Direction 270 drops the shadow straight down. Depth 7 with blur 32 gives a deeper
            // and softer drop than the depth 2 and blur 18 of the two skins above.
            Resources["HdtPanelShadow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(0, 0, 0),
                BlurRadius = 32,
                ShadowDepth = 7,
                Direction = 270,
                Opacity = 0.78
            };
            // 146,120,255 is #9278FF, the value given to HdtRedBrush in this skin, so the glow and
            // the main accent share one colour.
            Resources["HdtRedGlow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(146, 120, 255),
                BlurRadius = 24,
                ShadowDepth = 0,
                Opacity = 0.42
            };
            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// The first shown skin to write HdtMaxValueTextBrush. It uses greys throughout, with
        /// #E6E6E6 serving the fan-graph resource, the field and the wake button.
        /// </summary>
        private void ApplyBlackNoirSkin()
        {
            _zeroGravityLayout = false;
            _activeSkinName = "BlackNoir";
            Resources["HdtMainFont"] = new System.Windows.Media.FontFamily("Bahnschrift Light");
            Resources["HdtSectionFont"] = new System.Windows.Media.FontFamily("Bahnschrift SemiCondensed");
            Resources["HdtTextBrush"] = HdtSolid("#F4F4F4");
            Resources["HdtMutedTextBrush"] = HdtSolid("#969696");
            Resources["HdtValueTextBrush"] = HdtSolid("#EAEAEA");
            // This key is in the sync list. A skin that does not write it leaves the window's
            // existing value for it, if any, and that value is what gets copied.
            Resources["HdtMaxValueTextBrush"] = HdtSolid("#A8A8A8");
            Resources["HdtFanGraphBrush"] = HdtSolid("#E6E6E6");
            _fanGraphBrush = HdtSolid("#E6E6E6");
            Resources["HdtRedBrush"] = HdtSolid("#D6D6D6");
            Resources["HdtRedDimBrush"] = HdtSolid("#727272");
            Resources["HdtRedDarkBrush"] = HdtSolid("#242424");
            Resources["HdtWakeButtonBrush"] = HdtSolid("#E6E6E6");
            Resources["HdtWakeButtonBorderBrush"] = HdtSolid("#FAFAFA");
            Resources["HdtSoftBorderBrush"] = HdtSolid("#353535");
            Resources["HdtGraphGridBrush"] = HdtSolid("#262626");
            Resources["HdtMaxBoxBrush"] = HdtSolid("#151515");
            Resources["HdtWindowBrush"] = CreateLinearBrush("#030303", "#080808", "#040404", false);
            Resources["HdtTopBrush"] = CreateLinearBrush("#171717", "#080808", null, true);
            Resources["HdtPanelBrush"] = CreateLinearBrush("#111111", "#090909", "#0E0E0E", false);
            Resources["HdtCardBrush"] = CreateLinearBrush("#181818", "#0D0D0D", "#141414", false);
            Resources["HdtHeaderCardBrush"] = CreateLinearBrush("#1D1D1D", "#101010", "#090909", false);
            Resources["HdtRowBrush"] = CreateLinearBrush("#161616", "#101010", "#141414", false);
            Resources["HdtButtonBrush"] = CreateLinearBrush("#333333", "#1B1B1B", null, true);
            Resources["HdtButtonHoverBrush"] = CreateLinearBrush("#555555", "#2B2B2B", null, true);
            Resources["HdtButtonPressedBrush"] = CreateLinearBrush("#242424", "#101010", null, true);
            Resources["HdtGraphBrush"] = HdtSolid("#0A0A0A");
            // Direction 270 with depth 4 casts the shadow straight down, and opacity 0.82 makes it
            // darker than in the first three skins.
            Resources["HdtPanelShadow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                BlurRadius = 24,
                ShadowDepth = 4,
                Direction = 270,
                Opacity = 0.82
            };
            Resources["HdtRedGlow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(220, 220, 220),
                BlurRadius = 16,
                ShadowDepth = 0,
                Opacity = 0.22
            };
            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// Unlike the skins above, the wake button and all three button states are three-stop
        /// diagonal gradients, not solids or two-stop vertical fades. The top bar is a three-colour
        /// vertical gradient.
        /// </summary>
        private void ApplyRainbowABCDSkin()
        {
            _zeroGravityLayout = false;
            _activeSkinName = "RainbowABCD";
            Resources["HdtMainFont"] = new System.Windows.Media.FontFamily("Bahnschrift Light");
            Resources["HdtSectionFont"] = new System.Windows.Media.FontFamily("Bahnschrift SemiCondensed");
            Resources["HdtTextBrush"] = HdtSolid("#FFF7FF");
            Resources["HdtMutedTextBrush"] = HdtSolid("#B9B3C8");
            Resources["HdtValueTextBrush"] = HdtSolid("#7CFFEA");
            Resources["HdtMaxValueTextBrush"] = HdtSolid("#FF8BEA");
            Resources["HdtFanGraphBrush"] = HdtSolid("#55F7FF");
            _fanGraphBrush = HdtSolid("#55F7FF");
            Resources["HdtRedBrush"] = HdtSolid("#FF4FD8");
            Resources["HdtRedDimBrush"] = HdtSolid("#8B3DFF");
            Resources["HdtRedDarkBrush"] = HdtSolid("#30184F");
            // A gradient stored under a key that other skins fill with a solid brush. Anything
            // that reads HdtWakeButtonBrush should therefore treat it as a general Brush, not as a
            // SolidColorBrush.
            Resources["HdtWakeButtonBrush"] = CreateLinearBrush("#FF3CAC", "#784BA0", "#2B86C5", false);
            Resources["HdtWakeButtonBorderBrush"] = HdtSolid("#68F7FF");
            Resources["HdtSoftBorderBrush"] = HdtSolid("#54466B");
            Resources["HdtGraphGridBrush"] = HdtSolid("#2C2740");
            Resources["HdtMaxBoxBrush"] = HdtSolid("#171425");
            Resources["HdtWindowBrush"] = CreateLinearBrush("#080812", "#151024", "#071621", false);
            // Three colours with true put stops at 0, 0.55 and 1 down the height: #2B1748 at the
            // top, #10111E a little below the middle and #082533 at the bottom.
            Resources["HdtTopBrush"] = CreateLinearBrush("#2B1748", "#10111E", "#082533", true);
            Resources["HdtPanelBrush"] = CreateLinearBrush("#171322", "#0C0D14", "#101A20", false);
            Resources["HdtCardBrush"] = CreateLinearBrush("#21152B", "#10111A", "#10232A", false);
            Resources["HdtHeaderCardBrush"] = CreateLinearBrush("#311947", "#171423", "#0B2930", false);
            Resources["HdtRowBrush"] = CreateLinearBrush("#20162A", "#12131B", "#11232A", false);
            // The three button states keep the same three-stop shape with lighter stops for hover
            // and darker ones for pressed, so a state change shifts the colours without moving the
            // bands.
            Resources["HdtButtonBrush"] = CreateLinearBrush("#FF3CAC", "#784BA0", "#2B86C5", false);
            Resources["HdtButtonHoverBrush"] = CreateLinearBrush("#FF6FD8", "#9B5CFF", "#43C6F5", false);
            Resources["HdtButtonPressedBrush"] = CreateLinearBrush("#B82D83", "#563572", "#1F668F", false);
            Resources["HdtGraphBrush"] = HdtSolid("#0B0C13");
            Resources["HdtPanelShadow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(36, 12, 58),
                BlurRadius = 26,
                ShadowDepth = 4,
                Direction = 270,
                Opacity = 0.82
            };
            Resources["HdtRedGlow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(255, 72, 210),
                BlurRadius = 22,
                ShadowDepth = 0,
                Opacity = 0.42
            };
            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// Same structure as ApplyRainbowABCDSkin in warm colours. The wake button and the three
        /// button states are three-stop diagonal gradients, and the top bar is a three-colour
        /// vertical gradient.
        /// </summary>
        private void ApplyYellowChameleonSkin()
        {
            _zeroGravityLayout = false;
            _activeSkinName = "YellowChameleon";
            Resources["HdtMainFont"] = new System.Windows.Media.FontFamily("Bahnschrift Light");
            Resources["HdtSectionFont"] = new System.Windows.Media.FontFamily("Bahnschrift SemiCondensed");
            Resources["HdtTextBrush"] = HdtSolid("#FFF5E6");
            Resources["HdtMutedTextBrush"] = HdtSolid("#B8A98F");
            Resources["HdtValueTextBrush"] = HdtSolid("#FFD45A");
            Resources["HdtMaxValueTextBrush"] = HdtSolid("#FF6A3D");
            Resources["HdtFanGraphBrush"] = HdtSolid("#FFC52E");
            _fanGraphBrush = HdtSolid("#FFC52E");
            Resources["HdtRedBrush"] = HdtSolid("#E84A24");
            Resources["HdtRedDimBrush"] = HdtSolid("#A3311F");
            Resources["HdtRedDarkBrush"] = HdtSolid("#4A180F");
            // Runs from yellow through orange to red along the diagonal. The button states below
            // follow the same three-colour order.
            Resources["HdtWakeButtonBrush"] = CreateLinearBrush("#C8A300", "#E36A12", "#A71919", false);
            Resources["HdtWakeButtonBorderBrush"] = HdtSolid("#FFD45A");
            Resources["HdtSoftBorderBrush"] = HdtSolid("#5B4733");
            Resources["HdtGraphGridBrush"] = HdtSolid("#34271E");
            Resources["HdtMaxBoxBrush"] = HdtSolid("#1B1410");
            Resources["HdtWindowBrush"] = CreateLinearBrush("#0B0905", "#1B1208", "#170807", false);
            Resources["HdtTopBrush"] = CreateLinearBrush("#3A2B0B", "#1B1208", "#35100D", true);
            Resources["HdtPanelBrush"] = CreateLinearBrush("#241A0D", "#120D08", "#1F0D0A", false);
            Resources["HdtCardBrush"] = CreateLinearBrush("#2C2110", "#171008", "#25100D", false);
            Resources["HdtHeaderCardBrush"] = CreateLinearBrush("#3C2C0E", "#21140A", "#34100D", false);
            Resources["HdtRowBrush"] = CreateLinearBrush("#2A1F0E", "#171109", "#25100D", false);
            Resources["HdtButtonBrush"] = CreateLinearBrush("#B58B00", "#D55A0A", "#8E1515", false);
            Resources["HdtButtonHoverBrush"] = CreateLinearBrush("#D6AB10", "#F07A18", "#B91E1E", false);
            Resources["HdtButtonPressedBrush"] = CreateLinearBrush("#806400", "#9C3D08", "#651010", false);
            Resources["HdtGraphBrush"] = HdtSolid("#120D08");
            Resources["HdtPanelShadow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(30, 10, 4),
                BlurRadius = 26,
                ShadowDepth = 4,
                Direction = 270,
                Opacity = 0.82
            };
            Resources["HdtRedGlow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(255, 116, 24),
                BlurRadius = 22,
                ShadowDepth = 0,
                Opacity = 0.42
            };
            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// The main font is the monospaced Consolas. The surface keys are filled by HdtImageBrush
        /// with the set name "MaxGreen" and a file name rather than by CreateLinearBrush, while the
        /// text and accent keys stay solid colours.
        /// </summary>
        private void ApplyDreamingOfZionSkin()
        {
            _zeroGravityLayout = false;
            _activeSkinName = "DreamingOfZion";
            Resources["HdtMainFont"] = new System.Windows.Media.FontFamily("Consolas");
            Resources["HdtSectionFont"] = new System.Windows.Media.FontFamily("Bahnschrift SemiCondensed");
            Resources["HdtTextBrush"] = HdtSolid("#E9FFE9");
            Resources["HdtMutedTextBrush"] = HdtSolid("#86A886");
            Resources["HdtValueTextBrush"] = HdtSolid("#7CFF3A");
            Resources["HdtMaxValueTextBrush"] = HdtSolid("#A8FF78");
            Resources["HdtFanGraphBrush"] = HdtSolid("#7CFF3A");
            _fanGraphBrush = HdtSolid("#39FF14");
            Resources["HdtRedBrush"] = HdtSolid("#4DDB26");
            Resources["HdtRedDimBrush"] = HdtSolid("#237A18");
            Resources["HdtRedDarkBrush"] = HdtSolid("#092B08");
            Resources["HdtWakeButtonBrush"] = HdtSolid("#39FF14");
            Resources["HdtWakeButtonBorderBrush"] = HdtSolid("#84FF62");
            Resources["HdtSoftBorderBrush"] = HdtSolid("#236B23");
            Resources["HdtGraphGridBrush"] = HdtSolid("#183E18");
            Resources["HdtMaxBoxBrush"] = HdtSolid("#071607");
            // The window, top bar and button brushes pass no third argument. The panel, card, row
            // and graph brushes pass values from 0.94 to 0.98, and the header card reuses
            // card_bg.png.
            Resources["HdtWindowBrush"] = HdtImageBrush("MaxGreen", "background_matrix_rain.png");
            Resources["HdtTopBrush"] = HdtImageBrush("MaxGreen", "topbar.png");
            Resources["HdtPanelBrush"] = HdtImageBrush("MaxGreen", "panel_bg.png", 0.96);
            Resources["HdtCardBrush"] = HdtImageBrush("MaxGreen", "card_bg.png", 0.98);
            Resources["HdtHeaderCardBrush"] = HdtImageBrush("MaxGreen", "card_bg.png", 0.98);
            Resources["HdtRowBrush"] = HdtImageBrush("MaxGreen", "row_bg.png", 0.94);
            Resources["HdtButtonBrush"] = HdtImageBrush("MaxGreen", "button.png");
            Resources["HdtButtonHoverBrush"] = HdtImageBrush("MaxGreen", "button_hover.png");
            Resources["HdtButtonPressedBrush"] = HdtImageBrush("MaxGreen", "button_pressed.png");
            Resources["HdtGraphBrush"] = HdtImageBrush("MaxGreen", "graph_bg.png", 0.96);
            Resources["HdtPanelShadow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(6, 35, 6),
                BlurRadius = 22,
                ShadowDepth = 2,
                Opacity = 0.82
            };
            // Opacity 0.50 makes this the strongest glow among the shown skins.
            Resources["HdtRedGlow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(124, 255, 58),
                BlurRadius = 20,
                ShadowDepth = 0,
                Opacity = 0.50
            };
            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// Copies a fixed list of keys from this window's Resources to the application's resources,
        /// adding or replacing each entry there. Keys the window does not hold are skipped, so
        /// nothing is written or removed for them at application level.
        /// </summary>
        private void SyncThemeResourcesToApplication()
        {
            // A new themed key must be added both to the skin methods and to this list, or it will
            // only ever change this window.
            string[] keys =
            {
                "HdtTextBrush", "HdtMutedTextBrush", "HdtValueTextBrush", "HdtMaxValueTextBrush",
                "HdtWakeButtonBrush", "HdtWakeButtonBorderBrush",
                "HdtRedBrush", "HdtRedDimBrush", "HdtRedDarkBrush", "HdtSoftBorderBrush",
                "HdtGraphGridBrush", "HdtMaxBoxBrush", "HdtWindowBrush", "HdtTopBrush",
                "HdtPanelBrush", "HdtCardBrush", "HdtHeaderCardBrush", "HdtRowBrush",
                "HdtButtonBrush", "HdtButtonHoverBrush", "HdtButtonPressedBrush",
                "HdtGraphBrush", "HdtPanelShadow", "HdtRedGlow"
            };

            foreach (string key in keys)
            {
                // The check keeps the loop from writing an entry for a key the window does not
                // hold.
                if (Resources.Contains(key))
                {
                    // Entries are replaced, not modified. References resolved with DynamicResource
                    // follow the new object, while elements that copied the old brush keep showing
                    // it.
                    System.Windows.Application.Current.Resources[key] = Resources[key];
                }
            }
        }

        /// <summary>
        /// Builds the gradient in relative coordinates starting at the top-left corner. true ends
        /// it at (0,1), a fade from top to bottom; false ends it at (1,1), a diagonal to the
        /// bottom-right. With third null there are two stops, at 0 and 1; otherwise the middle
        /// colour sits at 0.55 and the third at 1. Each string is parsed by ColorConverter and must
        /// be a form it accepts, such as "#RRGGBB", or parsing throws.
        /// </summary>
        private System.Windows.Media.LinearGradientBrush CreateLinearBrush(string first, string second, string third, bool vertical)
        {
            var brush = new System.Windows.Media.LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = vertical ? new System.Windows.Point(0, 1) : new System.Windows.Point(1, 1)
            };
            brush.GradientStops.Add(new System.Windows.Media.GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(first), 0.0));
            // Example: ("#9B7800", "#4F3D00", null, true) fades evenly from #9B7800 at the top to
            // #4F3D00 at the bottom.
            if (third == null)
            {
                brush.GradientStops.Add(new System.Windows.Media.GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(second), 1.0));
            }
            else
            {
                // At 0.55 the first blend covers 55 percent of the length and the second the
                // remaining 45 percent.
                brush.GradientStops.Add(new System.Windows.Media.GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(second), 0.55));
                brush.GradientStops.Add(new System.Windows.Media.GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(third), 1.0));
            }
            return brush;
        }

        /// <summary>
        /// Checks the menu item whose number equals currentThemeSkinIndex and unchecks the others,
        /// so at most one is checked. An index outside 0 to 11 leaves all of them unchecked. Each
        /// number is the one the matching click handler passes to ApplySkin; for example, 5 is the
        /// index SunsetNavySkin_Click uses.
        /// </summary>
        private void UpdateSkinMenuChecks()
        {
            // The first eight items are tested for null before use; the last four are assigned
            // directly.
            if (CyberRedSkinMenuItem != null)
            {
                CyberRedSkinMenuItem.IsChecked = currentThemeSkinIndex == 0;
            }
            if (MaxGreenSkinMenuItem != null)
            {
                MaxGreenSkinMenuItem.IsChecked = currentThemeSkinIndex == 1;
            }
            if (BlueSteelSkinMenuItem != null)
            {
                BlueSteelSkinMenuItem.IsChecked = currentThemeSkinIndex == 2;
            }
            if (LightPurpleSkinMenuItem != null)
            {
                LightPurpleSkinMenuItem.IsChecked = currentThemeSkinIndex == 3;
            }
            if (DarkYellowSkinMenuItem != null)
            {
                DarkYellowSkinMenuItem.IsChecked = currentThemeSkinIndex == 4;
            }
            if (SunsetNavySkinMenuItem != null)
            {
                SunsetNavySkinMenuItem.IsChecked = currentThemeSkinIndex == 5;
            }
            if (ArcticCyanSkinMenuItem != null)
            {
                ArcticCyanSkinMenuItem.IsChecked = currentThemeSkinIndex == 6;
            }
            if (ZeroGravitySkinMenuItem != null)
            {
                ZeroGravitySkinMenuItem.IsChecked = currentThemeSkinIndex == 7;
            }
            BlackNoirSkinMenuItem.IsChecked = currentThemeSkinIndex == 8;
            RainbowABCDSkinMenuItem.IsChecked = currentThemeSkinIndex == 9;
            YellowChameleonSkinMenuItem.IsChecked = currentThemeSkinIndex == 10;
            DreamingOfZionSkinMenuItem.IsChecked = currentThemeSkinIndex == 11;
        }

        /// <summary>
        /// Each handler passes its own index to ApplySkin and then rebuilds the dynamic sections.
        /// The rebuild must come second so the new cards and rows are built from the resources
        /// ApplySkin has just set.
        /// </summary>
        private void CyberRedSkin_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ApplySkin(0);
            RefreshDynamicSkinSections();
        }

        private void MaxGreenSkin_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ApplySkin(1);
            RefreshDynamicSkinSections();
        }

        private void BlueSteelSkin_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ApplySkin(2);
            RefreshDynamicSkinSections();
        }

        private void LightPurpleSkin_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ApplySkin(3);
            RefreshDynamicSkinSections();
        }

        private void DarkYellowSkin_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ApplySkin(4);
            RefreshDynamicSkinSections();
        }

        private void SunsetNavySkin_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ApplySkin(5);
            RefreshDynamicSkinSections();
        }

        private void ArcticCyanSkin_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ApplySkin(6);
            RefreshDynamicSkinSections();
        }

        private void ZeroGravitySkin_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ApplySkin(7);
            RefreshDynamicSkinSections();
        }

        private void BlackNoirSkin_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ApplySkin(8);
            RefreshDynamicSkinSections();
        }

        private void RainbowABCDSkin_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ApplySkin(9);
            RefreshDynamicSkinSections();
        }

        private void YellowChameleonSkin_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ApplySkin(10);
            RefreshDynamicSkinSections();
        }

        /// <summary>
        /// 11 is the highest index UpdateSkinMenuChecks maps to a menu item,
        /// DreamingOfZionSkinMenuItem.
        /// </summary>
        private void DreamingOfZionSkin_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ApplySkin(11);
            RefreshDynamicSkinSections();
        }

        /// <summary>
        /// The sensor cards and the system information rows copied the skin's brushes, shadow and
        /// layout when they were built, so they are built again. The sensor rows come back on the
        /// next tick; the peaks survive because they live in their own dictionaries.
        /// </summary>
        private void RefreshDynamicSkinSections()
        {
            // Both panels are emptied first so the rebuild does not add a second copy of every
            // card and row next to the old ones.
            SensorsPanel.Children.Clear();
            SystemInfoPanel.Children.Clear();
            // The two value collections are cleared along with the panels, so both start empty
            // when the sections are built again.
            sensorValues.Clear();
            infoValues.Clear();
            // InitSensorSections returns while the flag is set, and AddInfoHeader gives the top
            // margin only to a card built while no card is open.
            sensorsInitialized = false;
            currentInfoSectionPanel = null;
            InitSensorSections();
            // LoadSystemInformation refills SystemInfoPanel after the sensor cards. Because
            // currentInfoSectionPanel was reset above, its first header is built as if no card
            // were open.
            LoadSystemInformation();
        }
    }
}
