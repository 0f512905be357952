// Stand-in, not the product's code: the managed computer's screen, keyboard, mouse and clipboard. The session helper
// would capture the real desktop and inject the operator's input into it; this stand-in draws a fixed-size picture in
// which the operator's pointer, clicks, typed keys (Windows virtual-key codes) and the clipboard show, so that the
// frames the agent sends follow the operator's input, and encodes it as JPEG with SkiaSharp.
using System.Text;
using SkiaSharp;

namespace VelriNor.Agent.SessionHost;

public sealed partial class SessionDesktop
{
    public const int ScreenWidth = 1280;
    public const int ScreenHeight = 720;
    private const int MaxClicks = 32;
    private const int LineHeight = 28;

    private readonly Lock _screen = new();
    private readonly SKFont _font = new(SKTypeface.FromFamilyName("monospace"), 22);
    private readonly StringBuilder _typed = new();
    private readonly Queue<(float X, float Y, bool Right)> _clicks = new();
    private float _pointerX = ScreenWidth / 2f, _pointerY = ScreenHeight / 2f;
    private bool _buttonHeld, _shift, _ctrl;
    private int _scrolledLines;
    private string _clipboard = "";
    private int _version;

    /// <summary>Changes with every change of the picture.</summary>
    public int ScreenVersion => Volatile.Read(ref _version);

    /// <summary>The desktop's clipboard: the operator's text lands here, shows in the status line and pastes with Ctrl+V.</summary>
    public string Clipboard
    {
        get { lock (_screen) return _clipboard; }
        set { lock (_screen) { _clipboard = value; _version++; } }
    }

    /// <summary>The pointer moves to fractions of the screen; a button pressed leaves a mark (left blue, right orange);
    /// the wheel scrolls the typed text.</summary>
    public void Mouse(double xFraction, double yFraction, bool leftDown, bool leftUp, bool rightDown, bool rightUp, int wheelDelta)
    {
        lock (_screen)
        {
            _pointerX = (float)(Math.Clamp(xFraction, 0, 1) * ScreenWidth);
            _pointerY = (float)(Math.Clamp(yFraction, 0, 1) * ScreenHeight);
            if (leftDown || rightDown)
            {
                _clicks.Enqueue((_pointerX, _pointerY, rightDown));
                if (_clicks.Count > MaxClicks)
                    _clicks.Dequeue();
            }
            _buttonHeld = (_buttonHeld || leftDown || rightDown) && !(leftUp || rightUp);
            _scrolledLines = Math.Max(0, _scrolledLines + wheelDelta / 120);
            _version++;
        }
    }

    /// <summary>A key down or up: letters, digits, space, Enter, Backspace and a few signs type into the screen's text,
    /// Shift capitalises, Ctrl+V pastes the clipboard.</summary>
    public void Key(int vkCode, bool down)
    {
        lock (_screen)
        {
            if (vkCode is 0x10 or 0xA0 or 0xA1)
                _shift = down;
            else if (vkCode is 0x11 or 0xA2 or 0xA3)
                _ctrl = down;
            else if (!down)
                return;
            else if (_ctrl)
                _typed.Append(vkCode == 0x56 ? _clipboard : "");
            else if (vkCode == 0x08)
                _typed.Length = Math.Max(0, _typed.Length - 1);
            else if (Typed(vkCode) is { } typed)
                _typed.Append(typed);
            else
                return;
            _scrolledLines = 0;
            _version++;
        }
    }

    private char? Typed(int vkCode) => vkCode switch
    {
        >= 0x41 and <= 0x5A => (char)(_shift ? vkCode : vkCode + 32),
        >= 0x30 and <= 0x39 => (char)vkCode,
        >= 0x60 and <= 0x69 => (char)(vkCode - 0x30),
        0x20 => ' ',
        0x0D => '\n',
        0xBC => ',',
        0xBD => '-',
        0xBE => '.',
        0xBF => '/',
        _ => null,
    };

    /// <summary>The screen as JPEG, scaled down to fit <paramref name="maxDimension"/> pixels, at <paramref name="quality"/> (1-100).</summary>
    public (byte[] Jpeg, int Width, int Height) CaptureJpeg(int maxDimension, int quality)
    {
        var scale = Math.Min(1f, Math.Max(1, maxDimension) / (float)ScreenWidth);
        var (width, height) = ((int)Math.Round(ScreenWidth * scale), (int)Math.Round(ScreenHeight * scale));
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        surface.Canvas.Scale(scale);
        lock (_screen)
            Draw(surface.Canvas);
        using var image = surface.Snapshot();
        using var jpeg = image.Encode(SKEncodedImageFormat.Jpeg, Math.Clamp(quality, 1, 100));
        return (jpeg.ToArray(), width, height);
    }

    private void Draw(SKCanvas canvas)
    {
        canvas.Clear(new SKColor(0x1F, 0x3A, 0x5F));
        using var paint = new SKPaint { IsAntialias = true, Color = SKColors.White };
        canvas.DrawRect(80, 60, ScreenWidth - 160, ScreenHeight - 160, paint);
        canvas.DrawText($"Desktop stand-in    clipboard: {_clipboard}", 20, ScreenHeight - 40, SKTextAlign.Left, _font, paint);

        paint.Color = SKColors.Black;
        var lines = _typed.ToString().Split('\n');
        var visible = (ScreenHeight - 200) / LineHeight;
        var first = Math.Max(0, lines.Length - visible - _scrolledLines);
        for (var i = first; i < Math.Min(lines.Length, first + visible); i++)
            canvas.DrawText(lines[i], 100, 100 + (i - first) * LineHeight, SKTextAlign.Left, _font, paint);

        foreach (var (x, y, right) in _clicks)
        {
            paint.Color = right ? SKColors.Orange : SKColors.DodgerBlue;
            canvas.DrawCircle(x, y, 10, paint);
        }

        using var pointer = new SKPath();
        pointer.MoveTo(_pointerX, _pointerY);
        pointer.LineTo(_pointerX, _pointerY + 24);
        pointer.LineTo(_pointerX + 7, _pointerY + 18);
        pointer.LineTo(_pointerX + 17, _pointerY + 17);
        pointer.Close();
        paint.Color = _buttonHeld ? SKColors.Gold : SKColors.White;
        canvas.DrawPath(pointer, paint);
        paint.Style = SKPaintStyle.Stroke;
        paint.Color = SKColors.Black;
        canvas.DrawPath(pointer, paint);
    }
}
