/*
 * Tests of the Core jobs: project files, planner import, validation, pixel routing, 3D layout,
 * design planning, show scheduling, web-remote edits, the licence client's answer rules, app
 * settings and the log. Each test builds its input in memory; files go to a temporary folder,
 * except the stores whose place is fixed (app settings, logs), which the test restores or only adds to.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using LedMatrixArtNetStudio.Core;
using Xunit;

namespace LedMatrixArtNetStudio.Tests;

public sealed class CoreTests
{
    static StudioProject SmallProject(int pixels = 4, string order = "GRB")
    {
        var project = new StudioProject { LedStripProfiles = [new LedStripProfile { StripCount = 1, PixelCountOverride = pixels, ColorOrder = order }] };
        MappingEngine.CreateStrips(project, project.LedStripProfiles[0], false);
        MappingEngine.AutoMap(project);
        return project;
    }

    static string PlannerJson(string shape = "rectangle") => JsonSerializer.Serialize(new
    {
        schema = "ledstudio.planner", version = 1, name = "Terv",
        objects = new[] { new { shape, name = "Fal", density = 60 } },
        geometry = new[] { new
        {
            vertices = new[] { new double[] { 0, 0, 0, 0, 0 }, new double[] { 1, 0, 0, 1, 0 }, new double[] { 0, 1, 0, 0, 1 } },
            triangles = new[] { new[] { 0, 1, 2 } },
            routes = new[] { new { pixels = 6, group = 2, points = new[] { new double[] { 0, 0, 0, 0, 0, 0, 0, 1 }, new double[] { 1, 0, 0, 1, 0, 0, 0, 1 } } } }
        } },
        options = new { effect = "wave", brightness = 50 }
    });

    [Fact]
    public async Task ProjectStorage_RoundTripRaisesVersionAndMigratesVersion1()
    {
        // A fresh folder under the temp path keeps parallel test runs apart, and the finally block
        // deletes it even when an assertion fails.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "core-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            var project = SmallProject();
            project.SpatialScene.Enabled = true;
            var path = Path.Combine(dir, "p.json");
            await ProjectStorage.SaveAsync(project, path);
            var loaded = await ProjectStorage.LoadAsync(path);
            // The reload is expected to report file version 4 and to keep the strip ids from the
            // saved project.
            Assert.Equal(4, loaded.ProjectFileVersion);
            Assert.Equal(project.Strips[0].Id, loaded.Strips[0].Id);
            // The match is on exact text, so it depends on ColorMode being written as its name
            // with one space after the colon.
            Assert.Contains("\"ColorMode\": \"RGB\"", File.ReadAllText(path));

            // A version 1 file has no per-strip density: the first profile's value is taken.
            var old = ProjectStorage.Clone(project); old.ProjectFileVersion = 1; old.LedStripProfiles[0].LedDensityPerMeter = 30;
            // Serializing with ProjectStorage.Options gives the same property names a saved file
            // has, so removing the strip's density makes a file that looks like version 1.
            var json = System.Text.Json.Nodes.JsonNode.Parse(JsonSerializer.Serialize(old, ProjectStorage.Options))!;
            json["Strips"]![0]!.AsObject().Remove("LedDensityPerMeter");
            File.WriteAllText(path, json.ToJsonString());
            var migrated = await ProjectStorage.LoadAsync(path);
            // Migration is expected to stop at version 2 here and to copy the profile's 30 into
            // the strip that lost its density.
            Assert.Equal((2, 30), (migrated.ProjectFileVersion, migrated.Strips[0].LedDensityPerMeter));

            // A version newer than any the loader handles must fail with InvalidDataException, not
            // load as a partial project.
            File.WriteAllText(path, "{\"ProjectFileVersion\": 9}");
            await Assert.ThrowsAsync<InvalidDataException>(() => ProjectStorage.LoadAsync(path));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task PlannerImport_JsonAndZipBundle()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "core-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            var jsonPath = Path.Combine(dir, "terv.json");
            File.WriteAllText(jsonPath, PlannerJson());
            // LoadAsync takes the planner manifest through the same entry point as a project file;
            // the schema field is what marks it as a planner import.
            var project = await ProjectStorage.LoadAsync(jsonPath);
            // An imported project is expected to start in dry run with every controller disabled,
            // so loading it sends nothing to hardware.
            Assert.True(project.ImportedFromPlanner && project.OutputSettings.DryRun);
            // The route holds 6 LEDs in groups of 2, which gives the single strip 3 pixels.
            Assert.Equal(3, project.Strips.Single().PixelCount);
            Assert.All(project.Controllers, c => Assert.False(c.Enabled));
            // The planner's "wave" is expected to become the Wave effect, and brightness 50 to
            // become 0.5.
            Assert.Equal(("Wave", 0.5), (project.Effects[0].EffectType, project.Effects[0].Parameters.Brightness));
            Assert.Equal([0], project.Shows[0].CueIndices);

            var zipPath = Path.Combine(dir, "terv.zip");
            // The bundle's manifest names a CAD file under cadModels, and the zip carries that
            // file at the same entry path.
            var manifest = System.Text.Json.Nodes.JsonNode.Parse(PlannerJson())!;
            manifest["cadModels"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject { ["stepFile"] = "cad/0.step" });
            // Each entry writer sits in its own using block because a ZipArchive in Create mode
            // allows one open entry stream at a time, and disposing the archive finishes the file
            // before it is loaded.
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(zip.CreateEntry("project.json").Open())) w.Write(manifest.ToJsonString());
                using (var w = new StreamWriter(zip.CreateEntry("cad/0.step").Open())) w.Write("ISO-10303-21;\nEND-ISO-10303-21;");
            }
            var bundled = await ProjectStorage.LoadAsync(zipPath);
            // The CAD file's bytes are expected to be kept inside PlannerSource as base64 text.
            Assert.Contains("sourceBase64", bundled.PlannerSource.GetRawText());

            // A manifest without "schema" is refused as bad data, not with a KeyNotFoundException.
            File.WriteAllText(jsonPath, "{\"schema\":\"ledstudio.planner\",\"version\":\"1\"}");
            // This manifest gives its version as a string, and loading it must still end as
            // InvalidDataException.
            await Assert.ThrowsAsync<InvalidDataException>(() => ProjectStorage.LoadAsync(jsonPath));
            // The bundle is rewritten with an empty object as its manifest and no CAD entry, and
            // loading it must fail the same way.
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Update)) { zip.GetEntry("cad/0.step")!.Delete(); zip.GetEntry("project.json")!.Delete(); using var w = new StreamWriter(zip.CreateEntry("project.json").Open()); w.Write("{}"); }
            await Assert.ThrowsAsync<InvalidDataException>(() => ProjectStorage.LoadAsync(zipPath));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void ProjectValidator_ReportsBadValues()
    {
        var project = StudioProject.Demo();
        // The demo project starts with no errors, so any error found below comes from the edits
        // that follow.
        Assert.DoesNotContain(ProjectValidator.Validate(project), i => i.Severity == Severity.Error);
        // A cue brightness of 2 and an effect speed of -1 both fall outside their allowed ranges.
        project.Cues[0].Brightness = 2;
        project.Effects[0].Parameters.Speed = -1;
        // Both controllers get an empty NodeBinding, so neither has a NodeId yet.
        project.Controllers.Add(new Controller { Name = "Node A", Node = new NodeBinding() });
        project.Controllers.Add(new Controller { Name = "Node B", Node = new NodeBinding(), StartUniverse = 200 });
        var errors = ProjectValidator.Validate(project).Where(i => i.Severity == Severity.Error).Select(i => i.Message).ToArray();
        Assert.Contains(errors, m => m.Contains("hibás cue"));
        // The speed message is expected to begin with the effect's name, then the field label and
        // its 0–100 range.
        Assert.Contains(errors, m => m.StartsWith(project.Effects[0].Name + ": Sebesség: 0–100"));
        // Two node controllers not bound yet are not duplicates.
        Assert.DoesNotContain(errors, m => m.Contains("Duplikált hardver NodeId"));
        // ValidateEffect throws instead of returning issues; a colour of five hex digits is
        // refused with a message that mentions HEX.
        var e = Assert.Throws<ArgumentException>(() => ProjectValidator.ValidateEffect(new RainbowParameters { PrimaryColor = "12345" }));
        Assert.Contains("HEX", e.Message);
    }

    [Fact]
    public void FrameMapping_RoutesPixelsToDmxInColorOrder()
    {
        // At 200 pixels the strip needs two universes, and the mapping is one row that is 200
        // pixels wide.
        var project = SmallProject(200);
        var mapping = new FrameMapping(project);
        Assert.Equal((200, 1), (mapping.Width, mapping.Height));
        var frame = new PixelColor[200];
        // 170 RGB pixels fill 510 channels of a universe, so pixel 170 is the first pixel of wire
        // universe 1.
        frame[0] = new(10, 20, 30); frame[170] = new(1, 2, 3);
        mapping.Build(frame);
        var first = mapping.Universes.Single(u => u.WireUniverse == 0).Data;
        var second = mapping.Universes.Single(u => u.WireUniverse == 1).Data;
        // In GRB order the colour (10, 20, 30) goes out as 20, 10, 30.
        Assert.Equal(new byte[] { 20, 10, 30 }, first.Take(3));
        Assert.Equal(new byte[] { 2, 1, 3 }, second.Take(3));
        // Reversed address section: the port is fed from the strip's far end.
        project.Strips[0].AddressSections = [new StripAddressSection { EndPixel = 200, Direction = PixelDirection.Reverse }];
        // AutoMap has to run again after the sections change, and the FrameMapping is built again
        // from its result.
        MappingEngine.AutoMap(project);
        // With one reversed section over all 200 pixels, the first route feeds logical pixel 199.
        Assert.Equal(199, new FrameMapping(project).Routes[0].LogicalPixel);
    }

    [Fact]
    public void MappingEngine_SplitsSectionsOntoPortsAndControllers()
    {
        var project = new StudioProject { ControllerProfiles = [new ControllerProfile { PortsPerController = 2 }], LedStripProfiles = [new LedStripProfile { StripCount = 2, PixelCountOverride = 1200 }] };
        MappingEngine.CreateStrips(project, project.LedStripProfiles[0], false);
        // Strip 0 is split at pixel 600, and its second half is fed in reverse.
        project.Strips[0].AddressSections = [new() { EndPixel = 600 }, new() { EndPixel = 1200, Direction = PixelDirection.Reverse }];
        MappingEngine.AutoMap(project);
        // Strip 0 takes ports 1 and 2, and strip 1 takes two more ports. At 2 ports per
        // controller, those 4 ports need 2 controllers.
        Assert.Equal(2, project.Controllers.Count);
        // Each port carries 1020 pixels at 170 per universe, which is 6 universes. Controller 0
        // therefore uses universes 1 to 12, and controller 1 starts at 13.
        Assert.Equal(1 + 2 * 6, project.Controllers[1].StartUniverse);
        Assert.Equal([(1, 0, 600, PixelDirection.Forward), (2, 600, 600, PixelDirection.Reverse)], project.Mappings.Where(m => m.StripId == project.Strips[0].Id).Select(m => (m.Port, m.StripPixelStart, m.PixelCount, m.Direction)));
        // 1200 pixels exceed one port's 1020, so the second strip takes two ports.
        Assert.Equal([1020, 180], project.Mappings.Where(m => m.StripId == project.Strips[1].Id).Select(m => m.PixelCount));
        Assert.DoesNotContain(ProjectValidator.Validate(project), i => i.Severity == Severity.Error);
        // Sections that end at pixel 600 leave the rest of the 1200-pixel strip uncovered, and
        // AutoMap throws ArgumentException.
        project.Strips[0].AddressSections = [new() { EndPixel = 600 }];
        Assert.Throws<ArgumentException>(() => MappingEngine.AutoMap(project));
    }

    [Fact]
    public async Task SpatialLayout_CompilesAndProjectsTexture()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "core-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            File.WriteAllText(Path.Combine(dir, "t.json"), PlannerJson());
            var project = await ProjectStorage.LoadAsync(Path.Combine(dir, "t.json"));
            var mapping = new FrameMapping(project);
            // Compile gives one entry per LED, 6 here. It also gives one result per route, whose
            // Length must equal 1 to six decimals.
            var (pixels, results) = SpatialGeometry.Compile(project, mapping);
            Assert.Equal(6, pixels.Length);
            Assert.Equal(1, results.Single().Length, 6);
            var projection = new SpatialFrameProjection(project, mapping);
            // The texture is red in its first 256 columns and blue in the rest.
            var texture = Enumerable.Range(0, SpatialFrameProjection.Width * SpatialFrameProjection.Height).Select(i => i % SpatialFrameProjection.Width < 256 ? new PixelColor(255, 0, 0) : new PixelColor(0, 0, 255)).ToArray();
            // The target is sized by the frame mapping, not by the texture.
            var target = new PixelColor[mapping.Width * mapping.Height];
            projection.Apply(texture, target);
            // Each logical pixel averages its two LEDs: the middle one straddles the red/blue edge.
            Assert.Equal([new(255, 0, 0), new(127, 0, 127), new(0, 0, 255)], target);
            // The mesh built from the imported scene must hold at least one element.
            Assert.NotEmpty(SpatialMesh.Scene(project.SpatialScene));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void SpatialLayout_ParallelStripsAroundACylinderDoNotOverlap()
    {
        var project = new StudioProject { LedStripProfiles = [new LedStripProfile { StripCount = 2, PixelCountOverride = 180 }] };
        MappingEngine.CreateStrips(project, project.LedStripProfiles[0], false);
        MappingEngine.AutoMap(project);
        // One cylinder surface is laid out along the strips and bound to both strips.
        project.SpatialScene = new SpatialScene { Enabled = true, Surfaces = [new SpatialSurface { Shape = SurfaceShape.Cylinder, Path = SurfacePath.Strips, Bindings = [.. project.Strips.Select(s => new SpatialBinding { StripId = s.Id })] }] };
        var (pixels, _) = SpatialGeometry.Compile(project, new FrameMapping(project));
        // The first compiled LED of each strip marks where that strip starts on the surface.
        var starts = project.Strips.Select(s => pixels.First(p => p.StripId == s.Id).Position).ToArray();
        Assert.True(System.Numerics.Vector3.Distance(starts[0], starts[1]) > 1, "a két szalag egy helyen fut");
    }

    [Fact]
    public void StripAddressEditing_CopiesBoundariesAtTheSameMetre()
    {
        var project = new StudioProject { LedStripProfiles = [new LedStripProfile { StripCount = 2, PixelCountOverride = 60 }] };
        MappingEngine.CreateStrips(project, project.LedStripProfiles[0], false);
        var (source, target) = (project.Strips[0], project.Strips[1]);
        // The source covers 60 pixels at 30 per metre, which is 2 m. The target is given 120
        // pixels.
        source.LedDensityPerMeter = 30; target.PixelCount = 120;
        StripAddressEditing.ApplyToAll(project, source, [new() { EndPixel = 10 }, new() { EndPixel = 60 }], false);
        // Boundary 10 lies at one third of a metre and boundary 60 at 2 m. The expected 20 and 120
        // mean the target counts 60 pixels per metre, so its last boundary falls at its full
        // length.
        Assert.Equal([20, 120], target.AddressSections.Select(s => s.EndPixel));
    }

    [Fact]
    public void CooperativeSnapshot_CopiesAListThatShrinksBetweenSlices() => UiThread.Run(() =>
    {
        // A million items make the copy run long enough for the list to shrink while the copy is
        // still pending.
        var source = Enumerable.Range(0, 1_000_000).Select(i => (object)i).ToList();
        var copy = CooperativeSnapshot.CopyAsync(source);
        // The list shrinks to 10 items right after the copy starts, before the copy can finish.
        source.RemoveRange(10, source.Count - 10);
        while (!copy.IsCompleted) System.Windows.Forms.Application.DoEvents();
        // The copy must finish without throwing, and its first ten items must match what is left
        // in the list.
        Assert.Equal(source, copy.Result.Take(10));
    });

    [Fact]
    public void DesignPlanner_CalculatesRunsPowerAndBranches()
    {
        var settings = new DesignSettings();
        // One enabled cylinder surface laid out along strips is the smallest scene the planner
        // accepts in this test.
        var plan = DesignPlanner.Calculate(new SpatialScene { Enabled = true, Surfaces = [new SpatialSurface { Shape = SurfaceShape.Cylinder, Path = SurfacePath.Strips }] }, settings);
        var surface = plan.Surfaces.Single();
        Assert.True(plan.Pixels > 0 && plan.Controllers >= 1 && plan.Reels >= 1 && plan.Supplies >= 1);
        // AC power is expected to equal DC power divided by the efficiency, to six decimals.
        Assert.Equal(plan.DcWatts / settings.Efficiency, plan.AcWatts, 6);
        // The power segments must split up exactly the same number of pixels as the runs.
        Assert.Equal(surface.Runs.Sum(r => r.Pixels), DesignPlanner.PowerSegments(surface, settings).Sum(b => b.Pixels));
        // An empty scene, not enabled and with no surfaces, is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => DesignPlanner.Calculate(new SpatialScene(), settings));
    }

    [Fact]
    public void ShowScheduler_ClockRowThenChainedRow()
    {
        var project = StudioProject.Demo();
        var show = project.Shows[0];
        var entries = new[] { new ShowScheduleEntry { ShowId = show.Id, Trigger = ScheduleTrigger.Clock, ClockTime = "20:00:00" }, new ShowScheduleEntry { ShowId = show.Id, Trigger = ScheduleTrigger.AfterPrevious, RunSeconds = 5 } };
        // The scheduler is created one second before the clock row's time.
        var now = new DateTime(2024, 1, 1, 19, 59, 59);
        // The last argument is elapsed seconds, which Tick also takes alongside the wall-clock
        // time.
        var scheduler = new ShowScheduler(entries, project.Shows, project.Cues, now, 0);
        Assert.Equal(new ScheduleAction(), scheduler.Tick(now, 0));
        // ScheduleAction(0) starts row 0 when the clock reaches the row's time.
        Assert.Equal(new ScheduleAction(0), scheduler.Tick(now.AddSeconds(1), 1));
        // The show lasts its cue (10 s); on the tick it ends, the chained row starts at once.
        Assert.Equal(new ScheduleAction(1), scheduler.Tick(now.AddSeconds(11), 11));
        // Row 1 runs 5 s from second 11, and at second 16 no row follows, so the schedule stops.
        Assert.Equal(new ScheduleAction(Stop: true), scheduler.Tick(now.AddSeconds(16), 16));
        show.AutoAdvance = false;
        // With AutoAdvance off, the constructor rejects the same rows.
        Assert.Throws<ArgumentException>(() => new ShowScheduler(entries, project.Shows, project.Cues, now, 0));
    }

    [Fact]
    public void WebRemote_BoardAndCatalogEdits()
    {
        var project = StudioProject.Demo();
        var board = WebRemoteBoard.Capture(project);
        // The request names the board revision it was built from, the show index and the effect to
        // add.
        var add = JsonDocument.Parse(JsonSerializer.Serialize(new { boardRevision = board.Revision, show = 0, id = project.Effects[0].Id.ToString() })).RootElement;
        var edited = WebRemoteBoard.Apply(project, "cue.add", add);
        Assert.Equal([0, 1], edited.Shows[0].CueIndices);
        // Apply returns an edited copy, and the original project keeps its single cue.
        Assert.Single(project.Shows[0].CueIndices);
        // The board revision changed with the first add, so sending the same request again throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => WebRemoteBoard.Apply(edited, "cue.add", add));
        // A move needs the revision taken from the edited project, not the old one.
        var move = JsonDocument.Parse(JsonSerializer.Serialize(new { boardRevision = WebRemoteBoard.Capture(edited).Revision, show = 0, sequence = 1, to = 2 })).RootElement;
        // After the move the expected order is [1, 0], written here as [0, 1] reversed.
        Assert.Equal([0, 1], WebRemoteBoard.Apply(edited, "cue.move", move).Shows[0].CueIndices.AsEnumerable().Reverse());

        var catalog = WebRemoteCatalog.Capture(project, true, false);
        Assert.Contains(catalog.Fields, f => f.Path == "Name" && f.Editable);
        var changes = JsonDocument.Parse("{\"Name\":\"Távoli név\"}").RootElement;
        // Apply returns a project that carries the new name.
        Assert.Equal("Távoli név", WebRemoteCatalog.Apply(project, catalog.Revision, changes, false).Name);
        // A revision that does not match the catalog's is rejected with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => WebRemoteCatalog.Apply(project, "0", changes, false));
        // A change to OutputSettings.Fps is expected to be refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => WebRemoteCatalog.Apply(project, catalog.Revision, JsonDocument.Parse("{\"OutputSettings.Fps\":30}").RootElement, false));
    }

    /// <summary>
    /// Every request gets the answer delegate's response without touching the network. If the
    /// delegate throws, the exception comes out of SendAsync to the client.
    /// </summary>
    sealed class Reply(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => Task.FromResult(answer(request));
    }

    /// <summary>
    /// Each check runs against a fresh client on the fake handler, with the key KEY-1.
    /// </summary>
    static Task<LicenceCheckResult> Check(Func<HttpRequestMessage, HttpResponseMessage> answer) => new LicenceClient(new HttpClient(new Reply(answer))).CheckAsync("KEY-1", LicenceClient.SoftwareName);

    /// <summary>
    /// Builds a 200 reply whose body and content type the caller chooses.
    /// </summary>
    static HttpResponseMessage Json(string body, string type = "application/json") => new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, type) };

    [Fact]
    public async Task LicenceClient_AnswerRules()
    {
        string? sent = null;
        // The handler saves the request body, so the test can check that the key was sent in the
        // JSON.
        var valid = await Check(r => { sent = r.Content!.ReadAsStringAsync().Result; return Json("{\"apiVersion\":1,\"valid\":true,\"code\":\"valid\",\"licenceType\":\"pro\"}"); });
        Assert.Equal((LicenceState.Valid, "valid", "pro"), (valid.State, valid.Code, valid.LicenceType));
        Assert.Contains("\"key\":\"KEY-1\"", sent);
        // The `is var` pattern always matches; it only names the awaited result, so the tuple can
        // be built in one expression.
        Assert.Equal((LicenceState.Invalid, "expired"), ((await Check(_ => Json("{\"apiVersion\":1,\"valid\":false,\"code\":\"expired\"}"))) is var r1 ? (r1.State, r1.Code) : default));
        // An answer that says valid but gives code expired contradicts itself, and this is
        // expected to be a protocol error, not a valid licence.
        Assert.Equal((LicenceState.ProtocolError, "inconsistent_response"), ((await Check(_ => Json("{\"apiVersion\":1,\"valid\":true,\"code\":\"expired\"}"))) is var r2 ? (r2.State, r2.Code) : default));
        // A transport failure, a 503 status and a non-JSON content type are each expected to map
        // to their own state and code.
        Assert.Equal((LicenceState.Unavailable, "network_error"), ((await Check(_ => throw new HttpRequestException("down"))) is var r3 ? (r3.State, r3.Code) : default));
        Assert.Equal((LicenceState.Unavailable, "http_503"), ((await Check(_ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable))) is var r4 ? (r4.State, r4.Code) : default));
        Assert.Equal((LicenceState.ProtocolError, "unexpected_content_type"), ((await Check(_ => Json("{}", "text/html"))) is var r5 ? (r5.State, r5.Code) : default));
        // A blank key is expected to return missing_input. The handler here throws if it is ever
        // reached.
        Assert.Equal("missing_input", (await new LicenceClient(new HttpClient(new Reply(_ => throw new InvalidOperationException()))).CheckAsync(" ", "x")).Code);
    }

    [Fact]
    public void AppSettings_SaveAndLoad()
    {
        // The settings file has a fixed place under ProjectStorage.Root. Its earlier content is
        // saved here and put back in the finally block, or the file is deleted if there was none.
        var file = Path.Combine(ProjectStorage.Root, "app-settings.json");
        var original = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            new AppSettings { OutputMonitorAutoStart = true, OutputMonitorDisplay = @"\\.\DISPLAY2" }.Save();
            var loaded = AppSettings.Load();
            Assert.Equal((true, @"\\.\DISPLAY2"), (loaded.OutputMonitorAutoStart, loaded.OutputMonitorDisplay));
            File.WriteAllText(file, "{broken");
            // Broken JSON is expected to load as default settings instead of throwing.
            Assert.False(AppSettings.Load().OutputMonitorAutoStart);
        }
        finally { if (original is null) File.Delete(file); else File.WriteAllText(file, original); }
    }

    [Fact]
    public void StudioLog_WritesLineToFileAndEvent()
    {
        // Listing the log files that already exist lets the test find the one new file this log
        // creates.
        var before = Directory.Exists(Path.Combine(ProjectStorage.Root, "Logs")) ? Directory.GetFiles(Path.Combine(ProjectStorage.Root, "Logs")).ToHashSet() : [];
        string? raised = null;
        // Disposing the log before reading its file makes sure the written line has been closed
        // off on disk.
        using (var log = new StudioLog())
        {
            log.Written += line => raised = line;
            log.Write("Info", "Próba sor");
        }
        // Single requires that exactly one new file was created.
        var file = Directory.GetFiles(Path.Combine(ProjectStorage.Root, "Logs")).Single(f => !before.Contains(f));
        Assert.EndsWith("[Info] Próba sor", raised);
        // The file is expected to hold only the same line that the event raised.
        Assert.Equal(raised, File.ReadAllText(file).TrimEnd());
    }
}
