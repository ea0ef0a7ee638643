/*
 * The first test imports a trees CSV into a new project, then exports it from the report screen as
 * an all-columns CSV. It uses Save File with two temp folders, one for the CSVs and one for the
 * saved zip. The zip must hold exactly the exported files, and a cancelled save must add nothing.
 * The second test deletes a child form from its own page in the template designer, with prompts
 * answered through AnswerPrompt. Cancel and Keep must leave the page open, while Delete all must
 * remove the form from the saved template.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Data;
using Galsanex.Data.Import;
using Galsanex.ViewModel;
using Galsanex.ViewModel.RecordTypeDesign;
using Galsanex.ViewModel.ReportWizard;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>Save File of an all-columns CSV export, a child form's delete from its own page.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class CsvZipSaveAndChildFormDeleteTests(HostedAppFixture app)
{
    [Fact]
    public async Task Save_File_of_an_all_columns_csv_export_saves_one_zip_of_its_csvs_and_a_cancel_writes_nothing()
    {
        await app.SignInWithoutLicence();
        try
        {
            await app.CreateProject("63 csv save");
            var workspace = await DataImportTests.OpenWorkspace(app, "63 csv save");
            await DataImportTests.Import(app, workspace, DataImportTests.Write("63-trees.csv", DataImportTests.TreesCsv), ImportMode.Create);
            var export = new ExportByAccessLevelTests(app);
            var report = await export.OpenReportScreen("63 csv save");
            await export.Choose(report, FileFormats.Csv);
            await app.OnMainThread(() => report.ExportCommand.ExecuteAsync(null));
            // The view model's ExportCommand opens the CSV setup step. The wait continues until
            // that step shows the all-columns format.
            await app.WaitUntil(() => (report.CurrentWizardStep as CsvSetupStep)?.SelectedExportFormat?.Key == CsvExportFormat.AllColumns, "the CSV settings, all columns");
            // This snapshot of the message count lets later checks look only at messages shown
            // after this point.
            var shown = app.Hosted.Services.Shown.Count;

            // Save File: the CSVs written into the folder picked, the save's picker handed another: one zip of them there.
            var (exported, saved) = (Directory.CreateTempSubdirectory("galsanex-i63-csv-").FullName, Directory.CreateTempSubdirectory("galsanex-i63-saved-").FullName);
            var save = new GeoJsonImportSaveFileAndPreviewTests(app);
            await save.SaveFile(report, exported, saved);
            await app.WaitUntil(() => app.Hosted.Services.Shown.Skip(shown).Any(s => s.Contains("File Saved")), "the saved message");
            // Single makes sure the save wrote exactly one file into its folder.
            using (var zip = ZipFile.OpenRead(Directory.GetFiles(saved).Single()))
            {
                // Names are sorted before comparing, so the order of the zip's entries does not
                // matter.
                Assert.Equal(Directory.GetFiles(exported).Select(Path.GetFileName).Order(), zip.Entries.Select(e => e.FullName).Order());
                Assert.All(zip.Entries, e => Assert.Equal(File.ReadAllText(Path.Combine(exported, e.FullName)), new StreamReader(e.Open()).ReadToEnd()));
            }

            // The save's picker cancelled: nothing more written, no message.
            shown = app.Hosted.Services.Shown.Count;
            // A null save folder stands for a cancelled save picker.
            await save.SaveFile(report, Directory.CreateTempSubdirectory("galsanex-i63-again-").FullName, null);
            // The absence of a file cannot be waited on, so a fixed delay gives a late write time
            // to appear.
            await Task.Delay(1000);
            // The folder must still hold only the first zip.
            Assert.Single(Directory.GetFiles(saved));
            Assert.DoesNotContain(app.Hosted.Services.Shown.Skip(shown), s => s.Contains("File Saved"));
        }
        finally
        {
            await app.SignOut();
        }
        await app.BackToHome();
    }

    [Fact]
    public async Task A_child_form_s_own_Delete_answered_Cancel_or_Keep_leaves_its_page_open_and_Delete_all_closes_it_and_removes_the_form()
    {
        await app.BackToHome();
        var navigation = app.Hosted.Services.Ioc.Get<global::Mvvm.Core.IViewNavigation>();
        await app.OnMainThread(() => navigation.GoToTemplatesRoot());
        var manager = await app.WaitForScreen<TemplateManagerViewModel>();
        try
        {
            // A type "63 Site"; on its page New child form "63 Visit", OK; the child form tapped: its own page.
            var designer = await DesignerFieldEditTests.NewBasicTemplate(app, manager, "63 child delete");
            await TemplateDesignerTests.AddRecordType(app, designer, "63 Site");
            var sitePage = await app.TopPage();
            await TypeWizardAndPickerTests.AddChildForm(app, sitePage, "63 Visit");
            Label? listed = null;
            // The label is assigned inside the condition so the matching visible label is kept for
            // the tap.
            await app.WaitUntil(() => (listed = MenuSheetsAndScreensTests.Descendants(sitePage).OfType<Label>().SingleOrDefault(l => l.Text == "63 Visit" && l.Parent is View { IsVisible: true })) != null, "63 Visit listed");
            await app.Tap(listed!);
            await app.WaitUntil(() => Top().BindingContext is EditRecordTypeViewModel { Name: "63 Visit", AllRecordTypeTraits.Count: > 0 }, "63 Visit's page and its fields");
            var childPage = await app.TopPage();
            var child = (EditRecordTypeViewModel)childPage.BindingContext;
            // These names are compared after each kept delete to show that no field was removed.
            var fields = child.AllRecordTypeTraits.Select(f => f.Name).ToArray();

            // The page's Delete, answered Delete, its fields' data prompt answered Cancel, then Keep: the page stays, its fields too.
            foreach (var answer in new[] { Properties.StringResources.Cancel, string.Format(Properties.StringResources.RecordTypeTrait_KeepDataInFormFormat, "63 Visit") })
            {
                await Delete(childPage, answer);
                // Either page on top means the delete's progress screen is gone; the delay then
                // lets a late close happen before asserting.
                await app.WaitUntil(() => Top() == childPage || Top() == sitePage, "the delete's progress gone");
                await Task.Delay(1000);
                Assert.Same(childPage, Top());
                Assert.Equal(fields, child.AllRecordTypeTraits.Select(f => f.Name));
            }

            // Delete all: back on 63 Site's page; Save: the saved template has 63 Site, not 63 Visit.
            await Delete(childPage, Properties.StringResources.RecordTypeTrait_DeleteAll);
            await app.WaitUntil(() => Top() == sitePage, "back on 63 Site's page");
            await app.Back();
            await app.WaitForScreen<TemplateDesignerViewModel>();
            await DesignerFieldEditTests.SaveDesigner(app);
        }
        finally
        {
            // The prompt answer is reset so later tests are not given these answers.
            app.Hosted.Services.AnswerPrompt = () => null;
            await app.OnMainThread(() => navigation.NavigateHome());
            await app.BackToHome();
        }
        // The template is read only after leaving the designer, once the saved file is on disk.
        var saved = await DesignerFieldEditTests.SavedTemplate(app, "63 child delete");
        Assert.Contains(saved.Forms!, f => f.Name == "63 Site");
        Assert.DoesNotContain(saved.Forms!, f => f.Name == "63 Visit");
    }

    /// <summary>The page's own Delete; its confirmation answered Delete, its fields' data prompts <paramref name="answer"/>.</summary>
    private async Task Delete(Page page, string answer)
    {
        var shown = app.Hosted.Services.Shown.Count;
        // The answer depends on the latest message shown. Example: the confirmation does not
        // contain the Delete all text, so it gets Delete; the fields' data prompt does, so it gets
        // the given answer.
        app.Hosted.Services.AnswerPrompt = () =>
            app.Hosted.Services.Shown[^1].Contains(Properties.StringResources.RecordTypeTrait_DeleteAll) ? answer : Properties.StringResources.Delete;
        // The BindingContext check picks the page's own Delete, excluding any other button
        // labelled Delete.
        await app.Tap(MenuSheetsAndScreensTests.Descendants(page).OfType<Button>().Single(b => b.Text == "Delete" && b.BindingContext is EditRecordTypeViewModel));
        // The wait ends once the fields' data prompt has been shown, which means the answers were
        // used.
        await app.WaitUntil(() => app.Hosted.Services.Shown.Skip(shown).Any(s => s.Contains(Properties.StringResources.RecordTypeTrait_DeleteAll)), "the fields' data prompt");
    }

    /// <summary>The top page, read on the main thread (in a wait's condition).</summary>
    private Page Top() => app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().Last();
}
