/*
 * Routes requests arriving on a message bus to a handler target chosen per message, and answers
 * each one on the same bus. Starting subscribes to the bus's request event and stopping
 * unsubscribes. A request whose target is missing or busy, or that was received too long ago, gets
 * an immediate NotFound or Busy reply. Otherwise the target runs on the supplied scheduler, and
 * its result becomes an Ok reply or its exception an Error reply. Every reply goes through
 * SendResponseAsync, which swallows send failures and raises RequestAcknowledged after a
 * successful send.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Microsoft;
using SiteRemoteNG.Framework.Communication.Net.Security;
using SiteRemoteNG.Framework.Communication.Web;
using SiteRemoteNG.Framework.Diagnostic;
using SiteRemoteNG.Framework.Processing;
using SiteRemoteNG.Framework.Serialization;

namespace SiteRemoteNG.Framework.Communication.Messaging;

public class TargetDispatcher<TRequest, TResponse> : ProcessorWithCancellationToken where TRequest : MessageRequest where TResponse : MessageResponse
{
    /// <summary>
    /// Optional: when null, MessageContext.State is left unset.
    /// </summary>
    private readonly ICustomObjectCreator customObjectCreator;

    private readonly IMessageResponseFactory<TRequest, TResponse> messageResponseFactory;

    private const string LogFacility = "Framework.Messaging.TargetDispatcher";

    private readonly IBus<TRequest, TResponse> messageBus;

    private readonly ITargetSelector targetSelector;

    private readonly ITextSerializer textSerializer;

    /// <summary>
    /// Accepted requests are handled on this scheduler rather than on the thread that raised the
    /// bus event.
    /// </summary>
    private readonly TaskScheduler scheduler;

    /// <summary>
    /// Optional extra busy check that applies to every target. When null, only TargetInfo.IsBusy
    /// decides. It is evaluated per request, after the target lookup.
    /// </summary>
    private readonly Func<bool> targetIsBusyValidator;

    public ISecurityContext ExecutionContext { get; private set; }

    /// <summary>
    /// Raised only after a reply was sent without error. Its arguments are the deserialized request
    /// payload and the handler result, and either may be null on rejected or failed requests.
    /// </summary>
    public event Action<object, object> RequestAcknowledged;

    /// <summary>
    /// customObjectCreator and targetIsBusyValidator may be null; all other dependencies are
    /// required.
    /// </summary>
    public TargetDispatcher(IBus<TRequest, TResponse> messageBus, ITextSerializer textSerializer, ISecurityContext context, ITargetSelector targetSelector, IMessageResponseFactory<TRequest, TResponse> messageResponseFactory, ICustomObjectCreator customObjectCreator, TaskScheduler workingScheduler, Func<bool> targetIsBusyValidator)
        : base(context.LogFactory.Create("Framework.Messaging.TargetDispatcher"))
    {
        Requires.NotNull(messageBus, "messageBus");
        Requires.NotNull(targetSelector, "targetSelector");
        Requires.NotNull(context, "context");
        Requires.NotNull(textSerializer, "textSerializer");
        Requires.NotNull(workingScheduler, "workingScheduler");
        Requires.NotNull(messageResponseFactory, "messageResponseFactory");
        this.textSerializer = textSerializer;
        this.messageBus = messageBus;
        this.targetSelector = targetSelector;
        ExecutionContext = context;
        scheduler = workingScheduler;
        this.targetIsBusyValidator = targetIsBusyValidator;
        this.messageResponseFactory = messageResponseFactory;
        this.customObjectCreator = customObjectCreator;
        Log.Debug("Created - '{0}'", ExecutionContext);
    }

    protected override Task OnStartAsync()
    {
        // Requests published before start are not seen by this dispatcher.
        messageBus.RequestReceivedAsync += MessageBus_MessageRecevedAsync;
        Log.Trace("Started - '{0}'", ExecutionContext);
        return Task.CompletedTask;
    }

    protected override Task OnStopAsync()
    {
        messageBus.RequestReceivedAsync -= MessageBus_MessageRecevedAsync;
        Log.Trace("Stopped - '{0}'", ExecutionContext);
        return Task.CompletedTask;
    }

    private Task MessageBus_MessageRecevedAsync(TRequest message)
    {
        // This check only logs. Example: a message created at 12:00:00 and seen at 12:00:20 is
        // logged as delayed but still routed normally.
        if (message.CreationDate.UtcDateTime + TimeSpan.FromSeconds(15.0) < DateTime.UtcNow)
        {
            Log.Info("Delayed message '{0}' found.", message);
        }
        TResponse val;
        // The checks run in a fixed order (lookup, target busy flag, global validator, receive
        // age), and the first one that fails decides the reply status.
        if (!targetSelector.TryGet(ExecutionContext, message, out TargetInfo targetInfo))
        {
            val = messageResponseFactory.Create(message, MessageResponseStatus.NotFound);
            Log.Warn("Target '{0}' not found.", message.Target);
        }
        else if (targetInfo.IsBusy)
        {
            val = messageResponseFactory.Create(message, MessageResponseStatus.Busy);
            Log.Info("Target '{0}' is busy. Concurrency {1}. Reply with: {2}.", message.Target, targetInfo.Concurrency, val);
        }
        else if (targetIsBusyValidator != null && targetIsBusyValidator())
        {
            val = messageResponseFactory.Create(message, MessageResponseStatus.Busy);
            Log.Info("Target '{0}' is busy. Reply with: {1}.", message.Target, val);
        }
        else
        {
            // Age is measured from ReceivedDate, not CreationDate. Example: received at 12:00:00,
            // it is accepted until 12:00:10 and answered Busy at 12:00:11.
            if (message.ReceivedDate.AddSeconds(10.0) >= DateTimeOffset.UtcNow)
            {
                Log.Debug("Target '{0}' found.", message.Target);
                // The session is created before scheduling and disposed only at the end of
                // HandleMessageAsync, after the reply is sent. The task is scheduled without the stop
                // token, so a stop before it starts still runs it and disposes the session.
                IDisposable session = targetInfo.CreateSession();
                return Task.Factory.StartNew(async delegate
                {
                    await HandleMessageAsync(ExecutionContext, message, targetInfo, session, base.StopCancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }, CancellationToken.None, TaskCreationOptions.None, scheduler);
            }
            // A request that waited more than ten seconds after receipt is refused as Busy instead
            // of being run late.
            val = messageResponseFactory.Create(message, MessageResponseStatus.Busy);
            Log.Info("Target '{0}' is busy. Delaying is {1}. Reply with: {2}", message.Target, DateTimeOffset.UtcNow - message.ReceivedDate.AddSeconds(10.0), val);
        }
        // No payload was deserialized on these paths, so requestData is null.
        return SendResponseAsync(message, null, val);
    }

    private async Task HandleMessageAsync(ISecurityContext context, TRequest message, TargetInfo targetInfo, IDisposable session, CancellationToken stopCancellationToken)
    {
        // dynamic so that HandleAsync binds at run time to the target overload matching the
        // payload's actual type.
        dynamic signal = null;
        object signal2 = null;
        TResponse val;
        try
        {
            Log.Trace("Target '{0}' found. Message: \n {1}", message.Target, message.Content);
            // Failures here, in the object creator, in the handler or in result serialization all
            // fall into the catch below and produce an Error reply.
            signal = targetInfo.Deserializer(message.Content);
            MessageContext state = new MessageContext
            {
                MessageAddress = message.Address
            };
            if (customObjectCreator != null)
            {
                state.State = customObjectCreator.CreateObject(context, message, signal);
            }
            // The target must expose a HandleAsync accepting context, state, payload and token and
            // returning something awaitable.
            signal2 = await ((dynamic)targetInfo.Target).HandleAsync(context, state, signal, stopCancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            string content = TextSerializer.Serialize(textSerializer, signal2);
            val = messageResponseFactory.Create(message, MessageResponseStatus.Ok, content);
            Log.Debug("Target '{0}' processed ({2}). Message: {1}", val.Target, val, targetInfo.Concurrency);
        }
        catch (Exception ex)
        {
            Log.Info(ex, "Failed to process message for '{0}'. Exception: {1}.", message.Target, ex.Message);
            val = messageResponseFactory.Create(message, MessageResponseStatus.Error, null, ex);
        }
        // Sending after the try/catch gives each accepted request one reply; signal is still null
        // if deserialization failed.
        await SendResponseAsync(message, signal, val, signal2).ConfigureAwait(false);
        // SendResponseAsync catches its own exceptions, so this disposal is reached once the send
        // attempt ends.
        session.SafeDispose();
    }

    [SuppressMessage("Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We want to isolate all exceptions thrown by receivers.")]
    private async Task SendResponseAsync(TRequest request, dynamic requestData, TResponse response, object responseData = null)
    {
        try
        {
            // Exceptions from the send or from RequestAcknowledged subscribers are logged and
            // swallowed, so this task does not fault.
            await messageBus.SendAsync(response).ConfigureAwait(continueOnCapturedContext: false);
            this.RequestAcknowledged?.Invoke(requestData, responseData);
        }
        catch (Exception ex)
        {
            Log.Info(ex, "Failed to send response message for {0}. Exception: {1}", request.Target, ex.Message);
        }
    }

    public override string ToString()
    {
        return ExecutionContext.ToString();
    }
}
