/*
 * Receives one PMS line at a time and runs the matching integration step. XmlExtractorType turns
 * the line into an entity, the entity's IntegrationAction picks a processor, and the processor's
 * ExecutionResult decides the return value. Every failure path is logged with the line and the PMS
 * and reported as false. Exceptions thrown while extracting, such as a short line or a config that
 * fails to load, are not caught here and reach the caller.
 */
using System;
using RaldeNo.Integration.Service.Integration.Entities;
using RaldeNo.Integration.Service.Integration.Extractors;
using RaldeNo.Integration.Service.Integration.Interfaces;
using RaldeNo.Integration.Service.Integration.Processors;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using Oracle.ManagedDataAccess.Client;


namespace RaldeNo.Integration.Service.Integration.Managers
{
    /// <summary>
    /// Classe responsável pelo Recebimento da Integração (JciV800, Glassware, FidelioAtlas etc)
    /// </summary>
    public class IntegrationManager
    {
        private readonly IntegrationPms _pms;
        /// <summary>
        /// There is one extractor per manager, so its lazily loaded config is read once and reused
        /// for every line.
        /// </summary>
        private readonly IExtractorType _extractorType;

        public IntegrationManager(IntegrationPms pms)
        {
            _pms = pms;
            _extractorType = new XmlExtractorType();
        }

        public bool ProcessLine(string line)
        {
            var integrationEntity = _extractorType.ExtractEntity(line);
            // A new processor is created for each line; processors are not shared between calls.
            IIntegrationProcessor processor = null;

            if (integrationEntity == null)
            {
                ErrorsLogger.LogError("INTEGRAÇÃO", $"Não foi possivel definir a ação (IntegrationAction Enum) desta linha. \r\n Linha: {line} \r\n PMS: {_pms.ToString()}");
                return false;
            }

            switch (integrationEntity.IntegrationAction)
            {
                case Managers.IntegrationAction.CKI:
                    processor = new CheckinProcessor();
                    break;
                case Managers.IntegrationAction.CKO:
                    processor = new CheckoutProcessor();
                    break;
                case Managers.IntegrationAction.ALT:
                    processor = new AltProcessor();
                    break;
                case Managers.IntegrationAction.MOV:
                    processor = new MovProcessor();
                    break;
                case Managers.IntegrationAction.RSV:
                    processor = new RsvImportProcessor();
                    break;
            }

            // This is reached when the entity's action has no case in the switch above.
            if (processor == null)
            {
                ErrorsLogger.LogError("INTEGRAÇÃO", $"Não foi possivel definir a ação (IntegrationAction Enum) desta linha. \r\n Linha: {line} \r\n PMS: {_pms.ToString()}");
                return false;
            }

            var result = processor.Execute(integrationEntity, line);

            // A processor can report failure without an exception, as CheckinProcessor does for a
            // duplicate login. In that case result.Error is null in the log.
            if (result.Success == false)
            {
                ErrorsLogger.LogError("INTEGRAÇÃO", $"Erro ao processar recebimento de uma integração. \r\n Linha: {line} \r\n PMS: {_pms.ToString()}", result.Error);
                return false;
            }

            return true;
        }
    }
}
