/*
 * Exchanges text lines with a PMS through two files. A 10-second timer reads the whole receive
 * file, passes each line to IntegrationManager.ProcessLine and deletes the file once it has been
 * read. SendBilling appends billing lines to the send file and reports each outcome through the
 * BilledWithSuccess and BilledWithError events. Nothing is read until Initialize starts the timer;
 * SendBilling does not depend on the timer.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Timers;
using RaldeNo.Integration.Service.Integration.Interfaces;
using RaldeNo.Integration.Service.Integration.Managers;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Integrator.Integration.Entities;
using RaldeNo.Services.Integrator.Services;
using Timer = System.Timers.Timer;

namespace RaldeNo.Integration.Service.Integration.Controllers
{
    public class TxtController : IIntegratorController, IBillingController
    {
        private IntegrationManager _IntegrationManager;
        private Timer _TimerIntegration;
        private string _ReceiveFileName;
        private string _SendFileName;
        private string _PathToReceiveFile;
        private string _PathToSendFile;

        public TxtController(IntegrationPms pms, string pathToReceiveFile, string pathToSendFile,
                            string receiveFileName, string sendFileName)
        {
            _PathToReceiveFile = pathToReceiveFile;
            _PathToSendFile = pathToSendFile;
            _ReceiveFileName = receiveFileName;
            _SendFileName = sendFileName;

            _IntegrationManager = new IntegrationManager(pms);

            _TimerIntegration = new Timer(10000);
            _TimerIntegration.Elapsed += (s, args) =>
            {
                try
                {
                    // The timer is disabled while a file is processed so ticks cannot overlap. The
                    // finally re-enables it even after an exception, so polling resumes and the
                    // next tick comes 10 seconds after processing ends.
                    _TimerIntegration.Enabled = false;
                    ProcessReceiveFileIntegration();
                }
                catch (Exception ex)
                {
                    ErrorsLogger.LogError("INTEGRAÇÃO", "Erro ao executar TxtController.ProcessReceiveFileIntegration()", ex);
                }
                finally
                {
                    _TimerIntegration.Enabled = true;
                }
            };
        }

        public void Initialize()
        {
            _TimerIntegration.Start();
        }

        private string GetFullPathReceiveFile()
        {
            return Path.Combine(_PathToReceiveFile, _ReceiveFileName);
        }

        private string GetFullPathSentFile()
        {
            return Path.Combine(_PathToSendFile, _SendFileName);
        }

        private void ProcessReceiveFileIntegration()
        {
            Stream streamReadFile = null;
            bool fileRead = false;

            try
            {
                string fileName = GetFullPathReceiveFile();

                // When the file is absent the tick does nothing and logs nothing.
                if (File.Exists(fileName))
                {
                    // Exclusivo, mas podendo ser apagado ainda aberto (no Windows só com FileShare.Delete)
                    streamReadFile = File.Open(fileName, FileMode.Open, FileAccess.ReadWrite, OperatingSystem.IsWindows() ? FileShare.Delete : FileShare.None);

                    // The whole file is decoded as ISO-8859-1 in one read. fileRead is set only
                    // after that succeeds, so a failure while opening or reading leaves the file
                    // in place for the next tick.
                    string content = new StreamReader(streamReadFile, Encoding.GetEncoding("iso-8859-1")).ReadToEnd();
                    fileRead = true;
                    // Only CRLF separates lines, and empty entries are dropped: the text A, CRLF,
                    // B, CRLF, CRLF gives two lines, A and B, while a file using bare LF arrives
                    // as a single line.
                    string[] lines = content.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                    ProcessReceivedLines(lines);
                }
            }
            catch (Exception ex)
            {
                ErrorsLogger.LogError("INTEGRAÇÃO", "Erro na leitura do arquivo de integração", ex);
            }
            finally
            {
                // Só apaga o arquivo lido, e antes de fechá-lo: nenhuma linha é acrescentada entre a leitura e a exclusão
                if (streamReadFile != null)
                {
                    // Once read, the file is deleted even if some of its lines failed, so each
                    // line is handled at most once and failed lines remain only in the line logs.
                    if (fileRead)
                        DeleteReceivedFile();

                    streamReadFile.Close();
                }
            }
        }

        /// <summary>
        /// Each line is logged as received before processing. A false result or an exception adds
        /// an error log for that line, and the loop moves on, so one bad line does not stop the
        /// rest.
        /// </summary>
        private void ProcessReceivedLines(string[] lines)
        {
            foreach (var line in lines)
            {
                try
                {
                    LineLogger.LogLine(line, TypeMessage.Received);

                    if (!_IntegrationManager.ProcessLine(line))
                    {
                        LineLogger.LogLineWithError(line, TypeMessage.Received);
                    }
                }
                catch (Exception ex)
                {
                    ErrorsLogger.LogError("INTEGRAÇÃO", "Não foi possível processar a seguinte line: " + line, ex);
                    LineLogger.LogLineWithError(line, TypeMessage.Received);
                }
            }
        }

        private void DeleteReceivedFile()
        {
            string fileName = GetFullPathReceiveFile();
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }

        #region Billing

        /// <summary>
        /// Appends one line to the send file. On success it raises BilledWithSuccess with the id,
        /// logs the line as sent and returns true. If opening or writing throws, for instance
        /// because FileShare.None finds the file in use, it logs the error, raises BilledWithError,
        /// blocks the thread for one second and returns false.
        /// </summary>
        public bool SendBilling(int id, string line)
        {
            string fileName = GetFullPathSentFile();
            Stream writeStream = null;

            try
            {
                // Append mode creates the file when missing and writes at its end; it is only
                // accepted together with FileAccess.Write.
                writeStream = File.Open(fileName, FileMode.Append, FileAccess.Write, FileShare.None);

                if (writeStream != null)
                {
                    StreamWriter sw = new StreamWriter(writeStream);
                    sw.WriteLine(line);
                    sw.Flush();
                    sw.Close();

                    if (this.BilledWithSuccess != null)
                    {
                        this.BilledWithSuccess(id);
                    }

                    LineLogger.LogLine(line, TypeMessage.Sent);

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                ErrorsLogger.LogError("INTEGRAÇÃO", string.Format("Linha de tarifação: {0}", line), ex);

                if (this.BilledWithError != null)
                {
                    this.BilledWithError(id);
                }

                Thread.Sleep(1000);

                return false;
            }
            finally
            {
                if (writeStream != null)
                {
                    writeStream.Close();
                }
            }
        }

        public event Action<int> BilledWithSuccess;
        public event Action<int> BilledWithError;

        #endregion
    }
}
