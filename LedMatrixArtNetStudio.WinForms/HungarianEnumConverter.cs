/*
 * Shows Hungarian labels for enum and bool values in property grids by converting values to and
 * from display strings. HungarianEnumConverter translates an enum member's name through one shared
 * label table. Register attaches it to a fixed list of enum types, and attaches
 * HungarianBooleanConverter to bool, through TypeDescriptor. Register must therefore run before
 * grids read those types. ImageClipProperties removes camera and playback properties from a clip's
 * property list.
 */
using System.ComponentModel;
using System.Globalization;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;

namespace LedMatrixArtNetStudio.WinForms;

public sealed class HungarianEnumConverter : EnumConverter
{
    /// <summary>
    /// The table is keyed only by member name and shared by all enums, so a name such as Bounce
    /// gets the same label in every enum. Members missing from the table fall back to the base
    /// conversion.
    /// </summary>
    private static readonly Dictionary<string, string> Labels = new()
    {
        ["Serpentine"] = "Párhuzamos csíkok + derékszögű átkötés", ["World"] = "Térbeli hely szerinti vetítés", ["Outside"] = "Külső felület", ["Inside"] = "Belső felület",
        ["Rectangle"] = "Téglalap / sík panel", ["Tunnel"] = "Alagút / íves tető", ["Cone"] = "Kúp / karácsonyfa", ["Pyramid"] = "Négyzetes gúla",
        ["Sphere"] = "Gömb", ["Disc"] = "Korong", ["Cylinder"] = "Henger", ["Spiral"] = "Folytonos spirál", ["Strips"] = "Külön csíkok", ["Surface"] = "Felületi UV", ["Front"] = "Elölnézeti vetítés", ["Cable"] = "Szalag mentén",
        ["Scroll"] = "Folyamatos áthaladás", ["Bounce"] = "Oda-vissza mozgás", ["Image"] = "Állókép", ["AfterPrevious"] = "Előző után", ["Clock"] = "Órához", ["Ring"] = "Kör / gyűrű", ["Box"] = "Négyzet", ["Triangle"] = "Háromszög", ["Star"] = "Csillag", ["Heart"] = "Szív", ["Line"] = "Vonal", ["Still"] = "Álló", ["Expand"] = "Növekvő", ["Orbit"] = "Keringő", ["Drift"] = "Áthaladó", ["RandomPosition"] = "Véletlen hely",
        ["Start"] = "Szalag elejéről", ["End"] = "Szalag végéről", ["Center"] = "Középről kétfelé",
        ["Horizontal"] = "Vízszintes", ["Vertical"] = "Függőleges", ["Forward"] = "Előre", ["Reverse"] = "Fordított",
        ["Unicast"] = "Unicast – egyedi IP", ["Broadcast"] = "Broadcast – alhálózat",
        ["Stretch"] = "Nyújtás", ["Fit"] = "Beillesztés", ["Fill"] = "Kitöltés / vágás",
        ["Effect"] = "Effekt", ["Video"] = "Videó", ["Info"] = "Információ", ["Warning"] = "Figyelmeztetés",
        ["Error"] = "Hiba", ["System"] = "Teljes rendszer", ["Controller"] = "Controller", ["Port"] = "Port",
        ["Strip"] = "Szalag", ["Universe"] = "Universe", ["Pixel"] = "Pixel",
        ["Red"] = "Piros", ["Green"] = "Zöld", ["Blue"] = "Kék", ["White"] = "Fehér", ["Black"] = "Fekete",
        ["Rainbow"] = "Szivárvány", ["Chase"] = "Futófény", ["SinglePixel"] = "Egyetlen pixel", ["PixelCounter"] = "Pixelszámláló / Pixel Counter", ["OddEven"] = "Páros / páratlan",
        ["File"] = "Videófájl", ["Camera"] = "Kamera / élő bemenet", ["Linear"] = "Egyenes / dőlt",
        ["RadialOut"] = "Körkörös kifelé", ["RadialIn"] = "Körkörös befelé", ["Circular"] = "Körbeforgás",
        ["Fan"] = "Legyező", ["Swirl"] = "Örvény / swirl", ["Twist"] = "Csavarás / twist",
        ["Random"] = "Véletlen / random", ["LeftToRight"] = "Balról jobbra", ["RightToLeft"] = "Jobbról balra",
        ["TopToBottom"] = "Fentről lefelé", ["BottomToTop"] = "Lentről felfelé"
    };
    public HungarianEnumConverter(Type type) : base(type) { }
    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
        => destinationType == typeof(string) && value != null && Labels.TryGetValue(value.ToString()!, out string? label) ? label : base.ConvertTo(context, culture, value, destinationType);
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
    {
        // Labels are matched by a linear search. The EnumType check ensures a label resolves only
        // to a member that exists in the enum being edited. Unmatched text goes to the base
        // converter, which handles plain member names.
        if (value is string text)
            foreach (var pair in Labels)
                if (pair.Value == text && Enum.GetNames(EnumType).Contains(pair.Key)) return Enum.Parse(EnumType, pair.Key);
        return base.ConvertFrom(context, culture, value);
    }
    public static void Register()
    {
        // Only the enums listed here get the converter; a new enum needs to be added to this list.
        foreach (Type type in new[] { typeof(MountSide), typeof(ProjectionPlane), typeof(SurfaceShape), typeof(SurfacePath), typeof(SurfaceProjection), typeof(ColorMode), typeof(StripOrientation), typeof(PixelDirection), typeof(TransmissionMode), typeof(VideoMapping), typeof(CueType), typeof(Severity), typeof(TestScope), typeof(TestPattern), typeof(VideoSourceKind), typeof(MotionShape), typeof(MotionDirection), typeof(EqualizerSide), typeof(GeneratorShape), typeof(GeneratorMotion), typeof(OverlayMotion), typeof(ScheduleTrigger) })
            TypeDescriptor.AddAttributes(type, new TypeConverterAttribute(typeof(HungarianEnumConverter)));
        // This registration applies to bool everywhere TypeDescriptor is consulted, not only in
        // these grids.
        TypeDescriptor.AddAttributes(typeof(bool), new TypeConverterAttribute(typeof(HungarianBooleanConverter)));
    }
}
public sealed class HungarianBooleanConverter : BooleanConverter
{
    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
        => destinationType == typeof(string) && value is bool flag ? flag ? "Igen" : "Nem" : base.ConvertTo(context, culture, value, destinationType);
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
        => value is string text && (text is "Igen" or "Nem") ? text == "Igen" : base.ConvertFrom(context, culture, value);
}

/// <summary>Állóképes klipnél elrejti a kamera- és lejátszási tulajdonságokat.</summary>
internal sealed class ImageClipProperties : CustomTypeDescriptor
{
    private readonly VideoClip clip;
    public ImageClipProperties(VideoClip clip) : base(TypeDescriptor.GetProvider(clip).GetTypeDescriptor(clip)) => this.clip = clip;
    /// <summary>
    /// The property grid treats the clip as the owner, so edits are applied to the clip.
    /// </summary>
    public override object GetPropertyOwner(PropertyDescriptor? pd) => clip;
    public override PropertyDescriptorCollection GetProperties() => GetProperties(null);
    public override PropertyDescriptorCollection GetProperties(Attribute[]? attributes)
        => new(base.GetProperties(attributes).Cast<PropertyDescriptor>().Where(p => p.Name is not ("CameraIndex" or "CaptureWidth" or "CaptureHeight" or "CaptureFps" or "SourceDuration" or "Loop")).ToArray(), true);
}
