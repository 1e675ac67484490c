/*
 * Carries one offered update, its version and setup address, and installs it on demand.
 * InstallAsync opens a progress window bound to a download view model and downloads the setup,
 * offering a retry prompt on failure. It then closes the window, verifies the file's signature and
 * starts the file as a process. One cancellation source links the window and the download.
 * Failures are logged rather than passed to the caller.
 */
using System;
using VALSAFEN.Operations;
using VALSAFEN.SharedEverywhere.Exstensions;
using VALSAFEN.UpdateNotifier;

/// <summary>
/// Информация об обновление
/// </summary>
public sealed class UpdateInstaller
{
    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="version">Текущая версия</param>
    /// <param name="setupUrl">Ссылка на обновление</param>
    public UpdateInstaller(Version version, String setupUrl)
    {
        // Null and empty addresses are both rejected; the version is stored without any check.
        if (String.IsNullOrEmpty(setupUrl))
        {
            throw new ArgumentNullException(nameof(setupUrl));
        }
            
        this.version = version;
        this.setupUrl = setupUrl;
    }

    readonly private Version version;
    readonly private String setupUrl;


    /// <summary>
    /// Получить ссылку на установку обновления
    /// </summary>
    public String GetDownloadUrl()
    {
        return this.setupUrl;
    }

    /// <summary>
    /// Получить текущую версию
    /// </summary>
    public Version GetVersion()
    {
        return this.version;
    }

    /// <summary>
    /// Скачать обновление
    /// </summary>
    public async System.Threading.Tasks.Task InstallAsync()
    {
        using (var logger = this.Operation())
        {
            DownloadProgressView progressView = null;

            try
            {
                progressView = new DownloadProgressView();

                // Both the view model's callback and closing the window cancel this same source,
                // so either one stops the download in progress.
                var cancellationTokenSource = new System.Threading.CancellationTokenSource();
                var downloader = new DownloadViewModel(cancellationTokenSource.Cancel);

                progressView.DataContext = downloader;
                progressView.Show();
                progressView.Activate();
                progressView.Closed += (sender, e) => cancellationTokenSource.Cancel();


                //Скачиваем setup.
                String tempFilePath;
                using (var downloadLogger = this.Operation(Program.downloadProgressLabel))
                {
                    while (true)
                    {
                        try
                        {
                            tempFilePath = await downloader.DownloadAsync(new Uri(this.setupUrl), cancellationTokenSource.Token);
                            break;
                        }
                        catch (Exception ex)
                        {
                            // After a cancellation the prompt is skipped and the error is
                            // rethrown. Otherwise Retry loops back to download again, and any
                            // other answer rethrows to the outer catch.
                            if (cancellationTokenSource.IsCancellationRequested || System.Windows.Forms.MessageBox.Show(null,
                                    DorbeVex.Common.Resources.UpdateNotifier_ErrorWindow_Message,
                                    DorbeVex.Common.Resources.UpdateNotifier_ErrorWindow_Caption,
                                    System.Windows.Forms.MessageBoxButtons.RetryCancel, System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Retry)
                            {
                                downloadLogger.Error(ex);
                                throw;
                            }
                            else
                            {
                                // Brings the progress window back to the front before the next
                                // attempt.
                                progressView.Activate();
                                continue;
                            }
                        }
                    }
                }

                // Closing here also fires the Closed handler, which cancels the token; the token
                // is not read after the download. The finally block closes the window again on
                // every path.
                progressView.Close();

                //Проверяем подписи setup.
                using (var signLogger = this.Operation(Program.checkSignatureLabel))
                {
                    try
                    {
                        // Any exception from Check is logged and rethrown, so the downloaded file
                        // is started only after Check returns.
                        var info =  VALSAFEN.SharedEverywhere.SignatureChecking.SignatureChecker.Check(tempFilePath, true, true);
                        signLogger.Info(Program.signLabel);
                        signLogger.Info(Program.sigInfoLabel + info.PublisherInformation);
                        signLogger.Info(Program.sigFromLabel + info.ValidFrom);
                        signLogger.Info(Program.sigToLabel   + info.ValidTo);
                        signLogger.Info(Program.sigIssuerLabel + info.Issuer);
                        signLogger.Info(Program.sigSubLabel + info.Subject);
                    }
                    catch (Exception ex)
                    {
                        signLogger.Error(ex, ex.Message);
                        throw;
                    }
                }


                //Запускаем setup.
                System.Diagnostics.Process.Start(tempFilePath);
            }
            catch (Exception ex)
            {
                // Failures are only logged, with the setup address and all nested messages. The
                // returned task therefore completes normally, and the caller cannot tell success
                // from failure.
                logger.Error(ex, Program.cannotAutoDownloadControllAgentMessage, this.setupUrl, ex.GetAllMessages());
            }
            finally
            {
                progressView?.Close();
            }
        }
    }

}
