using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace CpuTool.Tools.GpuStress
{
    /// <summary>
    /// Keeps the GPU busy by drawing a full-screen triangle with a math-heavy pixel shader on a
    /// background thread, from construction until Dispose.
    /// </summary>
    /// <remarks>
    /// It draws into an offscreen texture rather than a swap chain. The pixel shader runs for
    /// every pixel either way, so the load is the same, but there is no HWND to tie to: the
    /// themed windows use AllowsTransparency, and a layered window cannot show a swap chain, while
    /// WPF would paint over one anyway. Without Present nothing throttles the queue, so event
    /// queries do it instead.
    /// </remarks>
    internal sealed class GpuLoadRenderer : IDisposable
    {
        // Three vertices from SV_VertexID make one triangle that covers the whole target, so no
        // vertex buffer or input layout is needed. The pixel loop feeds each step into the next
        // and the result into the output, so the compiler can neither fold nor drop it, and
        // [loop] stops it unrolling thousands of steps into the shader.
        private const string ShaderSource = """
            float4 VSMain(uint id : SV_VertexID) : SV_Position
            {
                float2 uv = float2((id << 1) & 2, id & 2);
                return float4(uv * float2(2, -2) + float2(-1, 1), 0, 1);
            }

            float4 PSMain(float4 position : SV_Position) : SV_Target
            {
                float a = position.x * 0.001;
                float b = position.y * 0.001;
                [loop]
                for (int i = 0; i < ITERATIONS; i++)
                {
                    a = sin(a + b) * 0.9 + cos(b * 1.3);
                    b = frac(a * b + 0.618);
                }
                return float4(frac(a), b, 0, 1);
            }
            """;

        // Shader model 4 runs on feature level 10_0, so older GPUs can be loaded too.
        private static readonly FeatureLevel[] FeatureLevels =
        {
            FeatureLevel.Level_11_0,
            FeatureLevel.Level_10_1,
            FeatureLevel.Level_10_0
        };

        // Bounds the queued work, so the GPU goes quiet soon after Dispose. It also keeps Low
        // light on a fast GPU, where even a full batch of its cheap draws finishes long before
        // the thread wakes, while Extreme fills the GPU with far fewer draws.
        private const int MaxDrawsPerBatch = 256;

        private readonly ID3D11Device _device;
        private readonly ID3D11DeviceContext _context;
        private readonly ID3D11Texture2D _target;
        private readonly ID3D11RenderTargetView _targetView;
        private readonly ID3D11VertexShader _vertexShader;
        private readonly ID3D11PixelShader _pixelShader;
        private readonly ID3D11Query[] _batchDone = new ID3D11Query[2];
        private readonly Thread _thread;
        private volatile bool _stopRequested;

        /// <summary>
        /// Throws when there is no Direct3D 11 device or the shaders do not compile; whatever was
        /// created before the failure is released first.
        /// </summary>
        public GpuLoadRenderer(int width, int height, GpuStressLevel level)
        {
            // Per-pixel loop counts. Extreme stays low enough that one 1920 x 1080 draw ends well
            // inside the 2 second GPU timeout (TDR) even on an integrated GPU.
            int iterations = level switch
            {
                GpuStressLevel.Low => 16,
                GpuStressLevel.Medium => 128,
                _ => 1024
            };

            try
            {
                // On a laptop with two GPUs the default adapter can be the integrated one while
                // the sensors watch the discrete one, so the high-performance adapter is asked
                // for. Windows without IDXGIFactory6 (before 1803) gets the default adapter.
                IDXGIAdapter1? adapter = null;
                if (DXGI.CreateDXGIFactory1(out IDXGIFactory6? factory).Success && factory != null)
                {
                    using (factory)
                    {
                        factory.EnumAdapterByGpuPreference(0, GpuPreference.HighPerformance, out adapter);
                    }
                }

                using (adapter)
                {
                    // An explicit adapter requires DriverType.Unknown.
                    D3D11.D3D11CreateDevice(
                        adapter,
                        adapter == null ? DriverType.Hardware : DriverType.Unknown,
                        DeviceCreationFlags.None,
                        FeatureLevels,
                        out _device!,
                        out _context!).CheckError();
                }

                ShaderMacro[] macros = { new("ITERATIONS", iterations.ToString()) };
                ReadOnlyMemory<byte> vertexCode = Compiler.Compile(ShaderSource, macros, "VSMain", "GpuLoad", "vs_4_0");
                ReadOnlyMemory<byte> pixelCode = Compiler.Compile(ShaderSource, macros, "PSMain", "GpuLoad", "ps_4_0");
                _vertexShader = _device.CreateVertexShader(vertexCode.Span);
                _pixelShader = _device.CreatePixelShader(pixelCode.Span);

                _target = _device.CreateTexture2D(Format.R8G8B8A8_UNorm, (uint)width, (uint)height, bindFlags: BindFlags.RenderTarget);
                _targetView = _device.CreateRenderTargetView(_target);

                for (int i = 0; i < _batchDone.Length; i++)
                    _batchDone[i] = _device.CreateQuery(QueryType.Event);
            }
            catch
            {
                ReleaseResources();
                throw;
            }

            // Nothing else touches the context, so the state set here holds for every draw.
            _context.OMSetRenderTargets(_targetView);
            _context.RSSetViewport(0, 0, width, height);
            _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            _context.VSSetShader(_vertexShader);
            _context.PSSetShader(_pixelShader);

            // A background thread cannot keep the process alive if the window is never closed.
            _thread = new Thread(RenderLoop)
            {
                IsBackground = true,
                Name = "GPU load"
            };
            _thread.Start();
        }

        /// <summary>
        /// Keeps two batches of draws queued: while the thread waits for the older one, the newer
        /// one keeps the GPU busy.
        /// </summary>
        private void RenderLoop()
        {
            int drawsPerBatch = 1;
            int slot = 0;
            bool olderIssued = false;

            while (!_stopRequested)
            {
                for (int i = 0; i < drawsPerBatch; i++)
                    _context.Draw(3, 0);

                _context.End(_batchDone[slot]);
                _context.Flush();

                int older = 1 - slot;
                if (olderIssued)
                {
                    // Sleep rather than spin, so the load thread does not show up as CPU load
                    // next to the readings.
                    while (!_stopRequested && !_context.IsDataAvailable(_batchDone[older]))
                    {
                        // A removed device (driver reset, TDR) never completes a query.
                        if (_device.DeviceRemovedReason.Failure)
                            return;

                        Thread.Sleep(1);
                    }

                    // If the newer batch is done too, the GPU ran dry while this thread slept
                    // (Sleep can take 15 ms on Windows), so later batches are made longer.
                    if (drawsPerBatch < MaxDrawsPerBatch && _context.IsDataAvailable(_batchDone[slot]))
                        drawsPerBatch *= 2;
                }

                olderIssued = true;
                slot = older;
            }
        }

        public void Dispose()
        {
            // The loop sees the flag within a millisecond and stops using the context before it
            // is released.
            _stopRequested = true;
            _thread.Join();
            ReleaseResources();
        }

        private void ReleaseResources()
        {
            _context?.ClearState();

            foreach (ID3D11Query? query in _batchDone)
                query?.Dispose();

            _targetView?.Dispose();
            _target?.Dispose();
            _pixelShader?.Dispose();
            _vertexShader?.Dispose();
            _context?.Dispose();
            _device?.Dispose();
        }
    }
}
