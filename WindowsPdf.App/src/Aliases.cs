/*
 * Names the app's code uses for types that stand in the core (or in this app) under another name.
 */
global using IUpdateService = Licensing.IUpdateClient;
global using UpdateService = Licensing.UpdateChecker;
global using UpdateInfo = Licensing.ReleaseInfo;
global using Licence = WindowsPdf.Ui.ActivationWindow;
global using LicenceDialog = WindowsPdf.Ui.ActivationWindow;
global using PageObject = WindowsPdf.Core.PdfObjectInfo;
global using RedactionReport = WindowsPdf.Core.PdfDocument.RedactionReport;
