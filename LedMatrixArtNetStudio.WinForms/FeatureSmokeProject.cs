/*
 * Builds a manual test project in the given directory and returns it. The project has four 20 m
 * strips, each split into two address sections, four effect presets, two generated test videos,
 * and a four-cue show that alternates effects and videos. The order of steps matters: auto-mapping
 * runs after the sections are set, the import needs the video files on disk, and the cues take the
 * ids of the presets and imported clips.
 */
using OpenCvSharp;
using LedMatrixArtNetStudio.Core;

namespace LedMatrixArtNetStudio.WinForms
{
/// <summary>
/// Kézi funkciópróba-projekt: osztott címzésű szalagok, néhány effekt, két generált tesztvideó és egy cue-lista.
/// </summary>
public static class FeatureSmokeProject
{
    public static async Task<StudioProject> CreateAsync(string directory)
    {
        Directory.CreateDirectory(directory);
        var project = new StudioProject { Name = "Bővített funkciópróba – 20 m / 10 m osztás" };
        // The first strip profile is edited before strips are created from it, so all four strips
        // inherit the 20 m length.
        project.LedStripProfiles[0].StripLengthMeters = 20m;
        project.LedStripProfiles[0].StripCount = 4;
        MappingEngine.CreateStrips(project, project.LedStripProfiles[0], false);
        foreach (var strip in project.Strips)
            strip.AddressSections = [new StripAddressSection { EndPixel = 600 }, new StripAddressSection { EndPixel = 1200, Direction = PixelDirection.Reverse }];
        MappingEngine.AutoMap(project);
        project.Effects =
        [
            new EffectPreset { Name = "Dőlt szivárvány", EffectType = "Rainbow", Parameters = new RainbowParameters { AngleDegrees = 25 } },
            new EffectPreset { Name = "RAINBOW teljes színváltás", EffectType = "RainbowSolid", Parameters = new RainbowSolidParameters() },
            new EffectPreset { Name = "Örvény – saját paletta", EffectType = "Rainbow", Parameters = new RainbowParameters { Motion = MotionShape.Swirl, PingPong = true, UsePalette = true, Palette = ["FF4000", "FF0080", "0088FF", "00FF88"] } }
        ];
        project.Effects.Add(new EffectPreset { Name = "Növekvő kör – teszt", EffectType = "Circle", Parameters = new ShapeParameters { StartRadius = 0.4, EndRadius = 1.6, PrimaryColor = "00DDFF", PingPong = true } });
        // Video encoding runs on the thread pool so the caller is not blocked while frames are
        // written.
        await Task.Run(() =>
        {
            for (int video = 0; video < 2; video++)
            {
                // Each file is 160×90 colour MJPG at 20 fps; 40 frames make two seconds.
                using var writer = new VideoWriter(Path.Combine(directory, $"Tesztvideo-{video + 1}.avi"), FourCC.MJPG, 20, new OpenCvSharp.Size(160, 90), true);
                // If the writer cannot be opened, for example because the codec is unavailable,
                // the whole build fails with an IOException.
                if (!writer.IsOpened()) throw new IOException("A tesztvideó nem hozható létre.");
                using var frame = new Mat(90, 160, MatType.CV_8UC3);
                for (int index = 0; index < 40; index++)
                {
                    // OpenCV Scalars are in B, G, R order. In the first video the green channel
                    // rises from 110 to 188; in the second, red rises from 30 to 147.
                    frame.SetTo(video == 0 ? new Scalar(30, 110 + index * 2, 230) : new Scalar(230, 120, 30 + index * 3));
                    // A filled circle with radius 20 moves from x = 25 to x = 103 along y = 45.
                    Cv2.Circle(frame, new OpenCvSharp.Point(25 + index * 2, 45), 20, new Scalar(220, 40, 180), -1, LineTypes.Link8, 0);
                    writer.Write(frame);
                }
            }
        });
        var imported = await MediaImporter.ImportAsync(MediaImporter.FindVideos(directory, false), VideoMapping.Stretch, null, default);
        project.Videos = imported.Clips;
        // Anything other than exactly two imported clips aborts the build, so the cues below can
        // index Videos[0] and Videos[1].
        if (project.Videos.Count != 2) throw new IOException("A funkciópróba videóimportja hibás.");
        // The cues reference presets 0 and 2 and the two clips; the video cues run for 5 seconds.
        project.Cues =
        [
            new Cue { Name = project.Effects[0].Name, SourceId = project.Effects[0].Id },
            new Cue { Name = project.Videos[0].Name, SourceId = project.Videos[0].Id, Type = CueType.Video, Duration = 5 },
            new Cue { Name = project.Effects[2].Name, SourceId = project.Effects[2].Id },
            new Cue { Name = project.Videos[1].Name, SourceId = project.Videos[1].Id, Type = CueType.Video, Duration = 5 }
        ];
        project.Shows[0].CueIndices = [0, 1, 2, 3];
        foreach (var clip in project.Videos)
        {
            // Thumbnails and source dimensions are cleared on every imported clip in the returned
            // project.
            clip.ThumbnailBase64 = "";
            clip.SourceWidth = 0;
            clip.SourceHeight = 0;
        }
        return project;
    }
}
}
