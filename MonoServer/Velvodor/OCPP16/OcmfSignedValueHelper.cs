using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Velvodor.OCPP16.MessageBase;

namespace Velvodor.OCPP16
{
    /// <summary>
    /// Helper methods to embed the OCMF signature inside an OCPP MeterValue block.
    /// Pass the OCMF payload, its SD signature bytes and the OCA public key.
    /// </summary>
    public static class OcmfSignedValueHelper
    {
        /// <summary>
        /// Produces Base64 of the ASCII text "oca:base16:asn1:" followed by the key bytes as
        /// uppercase hex with no separators. A two-byte key 0x04 0xAB gives "oca:base16:asn1:04AB"
        /// before Base64.
        /// </summary>
        private static string BuildOcaPublicKeyField(byte[] publicKeyAsn1)
        {
            string hex = BitConverter.ToString(publicKeyAsn1).Replace("-", "");
            string ocaPlain = "oca:base16:asn1:" + hex;
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(ocaPlain));
        }

        /// <summary>
        /// Builds a JSON object with camelCase keys, and publicKey uses the OCA Base64 form.
        /// BuildSignedSampledValue calls BuildSignedMeterValueText instead, so this output never
        /// reaches a SampledValue.
        /// </summary>
        private static string BuildSignedMeterValueJson1(
            byte[] ocmfPayload,
            byte[] signature,
            byte[] publicKeyAsn1,
            bool hasSignatureInPayload,
            string signingMethod = "ECDSA-secp256r1-SHA256",
            string encodingMethod = "OCMF")
        {
            string signedDataValue;

            if (hasSignatureInPayload)
            {
                // OCMF JSON already contains signature
                signedDataValue = Convert.ToBase64String(ocmfPayload);
            }
            else
            {
                // Build OCMF + external signature
                string ocmfText = Encoding.UTF8.GetString(ocmfPayload) + "\nsig=" + Convert.ToBase64String(signature);
                signedDataValue = Convert.ToBase64String(Encoding.UTF8.GetBytes(ocmfText));
            }

            // Serialize correctly
            return JsonConvert.SerializeObject(
                new
                {
                    signedData = signedDataValue,
                    signingMethod = signingMethod,
                    encodingMethod = encodingMethod,
                    publicKey = BuildOcaPublicKeyField(publicKeyAsn1)
                },
                new JsonSerializerSettings { ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(), Formatting = Formatting.None });

        }

        /// <summary>
        /// Returns plain text, not JSON. The payload is decoded as UTF-8, and publicKeyAsn1 is not
        /// used here.
        /// </summary>
        private static string BuildSignedMeterValueText(
        byte[] ocmfPayload,
        byte[] signature,
        byte[] publicKeyAsn1,
        bool hasSignatureInPayload,
        string signingMethod = "ECDSA-secp256r1-SHA256",
        string encodingMethod = "OCMF")
        {

            // 1. OCMF-Payload (UTF8)
            string ocmfText = Encoding.UTF8.GetString(ocmfPayload);

            // When the flag is set, the payload text is returned unchanged, without the "OCMF|"
            // prefix. The signature bytes and signingMethod are ignored.
            if (hasSignatureInPayload)
            {
                // Payload enthält bereits "sig=..." → final so verwenden
                return ocmfText;
            }

            // 2. OCMF-Signatur (SD) hexcodieren
            string ocmfDigitalSignature = BitConverter.ToString(signature).Replace("-", "").ToLowerInvariant();

            // Kompaktes Format: Kodierung|OCMF-Payload|Signaturblock
            return
                encodingMethod + "|" +
                ocmfText + "|" +
                "{\"SA\":\"" + signingMethod + "\"," +
                "\"SD\":\"" + ocmfDigitalSignature + "\"}";
        }

        // --- Public API ---

        /// <summary>
        /// Builds the SampledValue for a signed OCMF reading.
        ///
        /// - format is "Signed"
        /// - phase is not set
        /// - value is "OCMF|&lt;OCMF payload&gt;|{"SA":"&lt;signing method&gt;","SD":"&lt;hex signature&gt;"}",
        ///   or the payload itself if it already contains its signature
        /// </summary>
        public static SampledValue BuildSignedSampledValue(
            byte[] ocmfPayload,
            byte[] signature,
            byte[] publicKeyAsn1,
            bool hasSignatureInPayload,
            Enums.ReadingContexts context = Enums.ReadingContexts.TransactionEnd,
            Enums.Measurands measurand = Enums.Measurands.EnergyActiveImportRegister,
            Enums.UnitsOfMeasure unit = Enums.UnitsOfMeasure.Wh)
        {
            // The default signingMethod and encodingMethod always apply here, so the value is
            // either the payload text or
            // "OCMF|<payload>|{"SA":"ECDSA-secp256r1-SHA256","SD":"<lowercase hex>"}".
            string value = BuildSignedMeterValueText(ocmfPayload, signature, publicKeyAsn1, hasSignatureInPayload);

            // Format is always Signed and location always Body. Context, measurand and unit come
            // from the caller, defaulting to a TransactionEnd energy register in Wh.
            return new SampledValue(
                value: value,
                context: context,
                format: Enums.ValueFormats.Signed,
                measurand: measurand,
                phase: null,                   // must not be set
                location: Enums.Locations.Body,
                unit: unit
            );
        }

        /// <summary>
        /// Builds a MeterValue including our single signed SampledValue.
        /// </summary>
        public static MeterValue BuildMeterValue(
            DateTime timestampUtc,
            SampledValue sampledValue)
        {
            // Wraps the one sampled value in a single-element array. The timestamp is passed
            // through without any UTC conversion.
            return new MeterValue(timestampUtc, new[] { sampledValue });
        }
    }
}
