/*
 * Contract for driving a pin pad through configuration, payment start, offline send, transaction
 * reply, signature capture and status polling. None of the methods returns a value. Callers read
 * the result back through HasError, ErrorMessage and the untyped Status, which must be cast before
 * use.
 */
using QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces;
using TorveRia.Terminal.Contracts;

namespace QUAVONIX.Shell.Terminal.Interfaces
{
    public interface IIngenicoPinPad
    {
        void ConfigurePinPad(PinPadConfig config);

        void StartPayment(PaymentType paymentType, TransactionType transactionType, decimal amount);

        void SendOffline(int delayInSeconds);

        void SendTransactionResponse(TransactionResponse transactionResponse, string emvData, bool goOffline);

        void SendSignatureRequest(bool force, int width, int height, float scaleRatio);

        void PollStatus(int timeoutInSeconds);

        bool HasError { get; }

        string ErrorMessage { get; }

        object Status { get; }
    }
}
