/*
 * Sends remote procedure calls to a router URI as JSON over HTTP and returns their results either
 * synchronously or through the IAsyncResult pattern. Each call becomes an OutgoingRequest with a
 * fresh transaction id and is added to a Batch. A synchronous call runs its own batch on the
 * calling thread. Asynchronous calls either get a batch each or, when Batched is set, collect in a
 * shared batch that a timer sends after a quiet period. A batch posts all its requests as one JSON
 * array, reads back an array of responses, matches them to requests by transaction id, and then
 * completes once by running callbacks and signalling its wait handle. Each request's
 * AsyncRequestResult takes its completion state from its batch, so EndRequest waits on the batch
 * and then rethrows the request's error or deserializes its JSON result.
 */
using System; 
using System.Collections.Generic;
using System.Linq;
using Lannera.Serialization;
using System.IO;
using System.Runtime.Serialization;
using System.Net;
using System.Threading;
using System.Collections;
using System.Web.Mvc.Sencha.Serialization;
using System.Security.Permissions;
using System.Security;

namespace Lannera.Direct.Client {
    /// <summary>
    /// Derived classes supply the router URI and call the protected Request, BeginRequest,
    /// EndRequest and AbortRequest methods. RequestTimeout is read when a batch executes, and
    /// Batched is read when an asynchronous call is queued.
    /// </summary>
    public abstract class RpcConnection {

        /// <summary>
        /// Wire form of one call. The Order values rank the members as tid, type, method, action,
        /// data. Action is sent under the JSON name "method" and Controller under "action".
        /// </summary>
        [DataContract]
        public sealed class OutgoingRequest {
            /// <summary>
            /// A single shared instance, so adding to it would change the data of every request
            /// that references it.
            /// </summary>
            static internal IDictionary<string, object> EmptyArguments = new Dictionary<string, object>();

            [DataMember(Name = "method", Order = 3)]
            public String Action { get; set; }

            [DataMember(Name = "action", Order = 4)]
            public String Controller { get; set; }

            [DataMember(Name = "data", Order = 6)]
            public IDictionary<string, object> Arguments { get; set; }

            [DataMember(Name = "type", Order = 2)]
            public String Type { get; set; }

            [DataMember(Name = "tid", Order = 1)]
            public int TransactionId { get; set; }

            /// <summary>
            /// Set by Batch.Add and kept out of the JSON. It links the request to the handle
            /// returned to the caller and receives the result and error when responses are bound.
            /// </summary>
            [IgnoreDataMember]
            internal AsyncRequestResult AsyncResult { get; set; }

            /// <summary>
            /// Lists only argument names: transaction 5 on controller Orders, action Load, with
            /// keys id and page, prints "#5 Orders.Load(id, page)".
            /// </summary>
            public override string ToString() {
                return string.Format("#{0} {1}.{2}({3})", TransactionId, Controller, Action, string.Join(", ", Arguments.Keys.ToArray()));
            }
        }

        /// <summary>
        /// Lifecycle values held in Batch.m_CompletedState. A batch starts Preparing, when requests
        /// may be added. It moves to Pending when Execute starts and ends in one of the two
        /// completed states, depending on whether the finishing thread was the caller's.
        /// </summary>
        internal const int c_StatePreparing = 0;
        internal const int c_StatePending = 1;
        internal const int c_StateCompletedSynchronously = 2;
        internal const int c_StateCompletedAsynchronously = 3;

        /// <summary>
        /// One HTTP round trip carrying one or more requests, acting as the IAsyncResult shared by
        /// all of them. State only moves forward from Preparing to Pending to a completed state,
        /// and SetAsCompleted ignores any call once the state is no longer Pending, so the first
        /// outcome wins.
        /// </summary>
        internal sealed class Batch : IAsyncResult {
            /// <summary>
            /// Read with VolatileRead and changed with Interlocked, so threads that add, execute,
            /// abort and complete all see a current value.
            /// </summary>
            private int m_CompletedState;

            private readonly AsyncCallback m_AsyncCallback;
            private readonly Object m_AsyncState;

            /// <summary>
            /// Created lazily on the first AsyncWaitHandle read. While it is null nobody has waited
            /// yet, and completion only signals it when it exists.
            /// </summary>
            private ManualResetEvent m_AsyncWaitHandle;
            private System.Exception m_exception;

            private RpcConnection m_client;

            /// <summary>
            /// Assigned in Execute, so it is null while the batch is Preparing.
            /// </summary>
            public WebRequest HttpRequest { get; private set; }
            public WebResponse HttpResponse { get; private set; }

            public IList<OutgoingRequest> Requests { get; private set; }
            /// <summary>
            /// Filled from the response body before BindResponses copies each entry onto its
            /// request.
            /// </summary>
            public IList<IncomingResponse> Responses { get; private set; }

            /// <summary>
            /// False while the batch is running and after any failure, including an abort.
            /// </summary>
            public bool Successful {
                get { return IsCompleted && m_exception == null; }
            }

            public bool IsCompleted {
                get {
                    int state = Thread.VolatileRead(ref m_CompletedState);
                    return state != c_StatePending && state != c_StatePreparing;
                }
            }

            public System.Exception Error {
                get {
                    return m_exception;
                }
            }

            public Object AsyncState {
                get { return m_AsyncState; }
            }

            public WaitHandle AsyncWaitHandle {
                get {
                    // If the event doesn't exist, create one and reset it correctly
                    if (m_AsyncWaitHandle == null) {
                        // Read state from a local variable in case the last ref completes while we are executing
                        bool done = IsCompleted;
                        ManualResetEvent mre = new ManualResetEvent(done);
                        // CompareExchange publishes the event only while the field is still null,
                        // so all waiters share one event.
                        if (Interlocked.CompareExchange(ref m_AsyncWaitHandle, mre, null) != null) {
                            // Another thread created this object's event; dispose the event we just created 
                            mre.Close();
                        } else {
                            // SetAsCompleted may have looked at the field before this event was
                            // published and skipped Set. This re-check keeps a late waiter from
                            // blocking forever.
                            if (!done && IsCompleted) {
                                // If the operation wasn't done when we created the event but now it is done, set the event
                                m_AsyncWaitHandle.Set();
                            }
                        }
                    }
                    return m_AsyncWaitHandle;
                }
            }

            /// <summary>
            /// Also true when a pending batch is aborted, because Abort completes the batch with
            /// the synchronous flag.
            /// </summary>
            public bool CompletedSynchronously {
                get {
                    return Thread.VolatileRead(ref m_CompletedState) == c_StateCompletedSynchronously;
                }
            }

            /// <summary>
            /// No batch-level callback here; per-request callbacks still run on completion.
            /// </summary>
            public Batch(RpcConnection client) {
                if (client == null)
                    throw new ArgumentNullException("client");
                this.m_client = client;
            }

            public Batch(RpcConnection client, AsyncCallback callback, object asyncState) {
                if (client == null)
                    throw new ArgumentNullException("client");
                this.m_client = client;
                this.m_AsyncState = asyncState;
                this.m_AsyncCallback = callback;
            }

            /// <summary>
            /// A pending batch is cancelled as a whole: the HTTP request is aborted, any response
            /// is closed, and unless the response path finished first the batch fails with a
            /// WebException that every request in it sees. Outside Pending, the request whose
            /// handle matches is removed from the list so it is not sent, and true is returned.
            /// False means no request matched.
            /// </summary>
            internal bool Abort(IAsyncResult requestResult) {
                int state = Thread.VolatileRead(ref m_CompletedState);
                if (state == c_StatePending) {
                    this.HttpRequest.Abort();
                    if (this.HttpResponse != null) {
                        this.HttpResponse.Close();
                    }
                    // Re-read because aborting can let the response path complete the batch with
                    // its own error first; SetAsCompleted would ignore a second call anyway.
                    state = Thread.VolatileRead(ref m_CompletedState);
                    if (state == c_StatePending) {
                        SetAsCompleted(new WebException("Request was aborted by user"), true);
                    }
                    return true;
                } else {
                    // Same lock as Add, so removal and addition do not interleave on the list.
                    lock (this) {
                        if (Requests != null)
                            for (int j = 0; j < Requests.Count; j++) {
                                var request = Requests[j];
                                if (request.AsyncResult == requestResult) {
                                    Requests.RemoveAt(j);
                                    return true;
                                }
                            }
                    }
                }
                return false;
            }

            /// <summary>
            /// Blocks until the batch completes, then rethrows a batch-level failure such as a
            /// transport error or an abort. Per-request remote errors are left for the caller to
            /// check.
            /// </summary>
            internal void EndInvoke() {
                if (!IsCompleted) {
                    // the handle is shared by every request of the batch, so it stays open for the others
                    AsyncWaitHandle.WaitOne();
                }
                if (Error != null) {
                    ReflectionExtentions.TryToPreserveStackTrace(Error);
                    throw Error;
                }
            }

            /// <summary>
            /// Allowed only while Preparing. It creates the request's AsyncRequestResult, which
            /// ties the request to this batch, and returns it as the caller's handle. The list is
            /// created on the first Add.
            /// </summary>
            internal IAsyncResult Add(OutgoingRequest request, Type resultType, AsyncCallback callback, object asyncState) {

                if(request == null)
                    throw new ArgumentNullException("request");

                // Verity that batch is not executing
                int state = Thread.VolatileRead(ref m_CompletedState);
                if (state != c_StatePreparing)
                    throw new InvalidOperationException("Can't change executing batch");
                request.AsyncResult = new AsyncRequestResult(this, resultType, callback, asyncState);
                lock (this) {
                    if (this.Requests == null)
                        this.Requests = new List<OutgoingRequest>(10);
                     Requests.Add(request);                
                }
                return request.AsyncResult;
            }

            internal void Execute(bool sync) {
                // Exchange moves the batch to Pending atomically. If it was not Preparing, the
                // earlier state is written back and the call fails, so only a Preparing batch can
                // start.
                int state = Interlocked.Exchange(ref m_CompletedState, c_StatePending);
                if (state != c_StatePreparing) {
                    Interlocked.Exchange(ref m_CompletedState, state); // Restore state
                    throw new InvalidOperationException("Can't execute batch in current state");
                }
                // Settings are copied from the connection now, so a later RequestTimeout change
                // only affects batches executed afterward.
                var request = WebRequest.Create(m_client.RouterUri);
                request.Method = "POST";
                request.Timeout = m_client.RequestTimeout;
                request.AuthenticationLevel = System.Net.Security.AuthenticationLevel.None;
                request.ContentType = "application/json";
                this.HttpRequest = request;

                // WebRequest.Create gives a FileWebRequest for a file: URI. That request is read
                // with GET and no body, while any other scheme gets the JSON array posted.
                if (!(request is FileWebRequest)) {
                    try {
                        WriteRequests();
                    } catch (Exception e) {
                        // an unreachable server ends the batch with its error
                        SetAsCompleted(e, sync);
                        return;
                    }
                } else {
                    request.Method = "GET";
                }
                
                // With sync the calling thread blocks until the response is bound; otherwise
                // completion runs in the BeginGetResponse callback.
                if (sync)
                    GetResponseSync();
                else
                    GetResponseAsync();
            }


            private void GetResponseAsync() {
                HttpRequest.BeginGetResponse(GetResponseCallback, this);
            }

            private void GetResponseCallback(IAsyncResult result) {
                var batch = (Batch)result.AsyncState;
                var request = batch.HttpRequest;
                try {
                    //If test need delay the response return, emulated it 
                    if (InternalTestsResponseDelay != 0) {
                        Thread.Sleep(InternalTestsResponseDelay);
                        throw new WebException("Request timeout");
                    }
                    // Reading and binding happen before SetAsCompleted, so callbacks and waiters
                    // find results already in place.
                    HttpResponse = request.EndGetResponse(result);
                    Responses = ReadResponses();
                    BindResponses();
                    batch.SetAsCompleted(null, false);
                } catch (Exception e) {
                    batch.SetAsCompleted(e, false);
                }
            }

            private void GetResponseSync() {
                try {
                    HttpResponse = HttpRequest.GetResponse();
                    Responses = ReadResponses();
                    BindResponses();
                    SetAsCompleted(null, true);
                } catch (WebException e) {
                    SetAsCompleted(e, true);
                }
            }
            /// <summary>
            /// The whole body is copied into memory in 4096-byte chunks before parsing, so the JSON
            /// reader gets a seekable stream. The body must be a JSON array of responses.
            /// </summary>
            private IncomingResponse[] ReadResponses() {
                IncomingResponse[] result;
                //Emulate bad internet, slow stream
                if (InternalTestsReadResponseDelay != 0) {
                    Thread.Sleep(InternalTestsReadResponseDelay);
                }
                using (var responseStream = HttpResponse.GetResponseStream()) {
                    var ser = new JsonSerializer(typeof(IncomingResponse[]));
                    byte[] buff = new byte[4096];
                    int len = 0;
                    MemoryStream memStream = new MemoryStream();
                    while ((len = responseStream.Read(buff, 0, buff.Length)) > 0) {
                        memStream.Write(buff, 0, len);
                    }
                    // Rewind after copying; otherwise the reader would start at the end and find
                    // nothing.
                    memStream.Position = 0;
                    result = (IncomingResponse[])ser.ReadObject(memStream);
                }
                return result;
            }

            /// <summary>
            /// Serializes the whole request list as one JSON array into the POST body. Execute
            /// turns any failure here, including failing to reach the host, into the batch error.
            /// </summary>
            private void WriteRequests() {
                var ser = new JsonSerializer(typeof(IList<OutgoingRequest>));
                using (var reqStream = HttpRequest.GetRequestStream()) {
                    ser.WriteObject(reqStream, Requests);
                    reqStream.Close();
                }                
            }

            /// <summary>
            /// Matches responses to requests by transaction id only, so order does not matter:
            /// requests 7 and 8 answered in the order 8, 7 still land correctly. A response with no
            /// matching request is ignored, and a request with no response keeps a null Result and
            /// Error.
            /// </summary>
            private void BindResponses() {
                for (int i = 0; i < Responses.Count; i++) {
                    var response = Responses[i];
                    var transId = response.TransactionId;
                    OutgoingRequest request = null;

                    //Match two collection
                    for (int j = 0; j < Requests.Count; j++) {
                        var reqTransId = Requests[j].TransactionId;
                        if (transId == reqTransId) request = Requests[j];
                    }
                    if (request != null) {
                        // A remote error is wrapped in RemoteInvocationException. Result is copied
                        // even when an error is present.
                        request.AsyncResult.Error = response.Error != null ? new Exceptions.RemoteInvocationException(response.Error) : null;
                        request.AsyncResult.Result = response.Result;
                    }
                }
            }

            /// <param name="completedSynchronously">thread has been blocked by sync call</param>
            private void SetAsCompleted(Exception exception, bool completedSynchronously) {

                // Set the result once: an abort and the aborted response may both try
                lock (this) {
                    // Any state other than Pending means another path already finished or the
                    // batch never started, so the call does nothing.
                    if (Thread.VolatileRead(ref m_CompletedState) != c_StatePending) return;
                    this.m_exception = exception;
                    // The exception is stored before the state changes, so a reader that sees a
                    // completed state also sees the error.
                    Interlocked.Exchange(ref m_CompletedState, completedSynchronously ? c_StateCompletedSynchronously : c_StateCompletedAsynchronously);
                }

                // If a callback method was set, call it

                if (m_AsyncCallback != null)
                    try {
                        // Exceptions from the batch callback are swallowed so they cannot stop the
                        // per-request callbacks or the wait handle. ThreadAbortException is
                        // rethrown because the runtime re-raises it regardless.
                        this.m_AsyncCallback(this);
                    } catch (ThreadAbortException) {
                        throw;
                    } catch {
                        //!! Ignored
                    }

                // Per-request callbacks run in list order on the completing thread after the state
                // is final, so EndRequest can be called inside them without blocking.
                for (int i = 0; i < Requests.Count; i++) {
                    try {
                        OutgoingRequest request = Requests[i];
                        if (request.AsyncResult.Callback != null)
                            request.AsyncResult.Callback(request.AsyncResult);
                    } catch (ThreadAbortException) {
                        throw;
                    } catch {
                        //!! Ignored
                    }
                }

                // Set last, after the callbacks. A handle created after this point starts
                // signalled because IsCompleted is already true.
                if (m_AsyncWaitHandle != null)
                    m_AsyncWaitHandle.Set();
            }
        }

        /// <summary>
        /// Handle for one request inside a batch. It holds that request's own callback, state,
        /// result and error, but completion, the wait handle and the synchronous flag all come from
        /// the batch, so every request of a batch completes together.
        /// </summary>
        internal sealed class AsyncRequestResult : IAsyncResult {

            public AsyncRequestResult(Batch batch, Type resultType, AsyncCallback callback, object asyncState) {
                if (batch == null)
                    throw new ArgumentNullException("batch");
                this.m_batch = batch;
                this.m_callback = callback;
                this.m_callbackState = asyncState;
                this.ResultType = resultType;
            }

            public Batch Batch {
                get {
                    return m_batch;
                }
            }

            public AsyncCallback Callback {
                get {
                    return m_callback;
                }
            }

            public System.Exception Error {
                get;
                internal set;
            }

            /// <summary>
            /// Raw JSON of the result; it is turned into ResultType only when the caller ends the
            /// request.
            /// </summary>
            public JsonString Result {
                get;
                internal set;
            }

            /// <summary>
            /// Target type for Deserialize. BeginRequest and Request substitute object when none is
            /// given.
            /// </summary>
            public System.Type ResultType {
                get;
                private set;
            }

            private Object m_callbackState;

            #region IAsyncResult Members
            Batch m_batch;
            AsyncCallback m_callback;

            public object AsyncState { get { return m_callbackState; } }
            public WaitHandle AsyncWaitHandle { get { return m_batch.AsyncWaitHandle; } }
            public bool CompletedSynchronously { get { return m_batch.CompletedSynchronously; } }
            public bool IsCompleted { get { return m_batch.IsCompleted; } }
            #endregion
        }

        /// <summary>
        /// One entry of the response array, paired with its request only by tid. Error is non-null
        /// when the remote call failed.
        /// </summary>
        [DataContract]
        public sealed class IncomingResponse {
            
            [DataMember(Name = "type")]
            public String Type { get; set; }

            [DataMember(Name = "tid")]
            public int TransactionId { get; set; }

            [DataMember(Name = "action")]
            public String Controller { get; set; }

            [DataMember(Name = "method")]
            public String Action { get; set; }

            [DataMember(Name = "error")]
            public JsError Error { get; set; }

            [DataMember(Name = "result")]
            public JsonString Result { get; set; }

            public override String ToString() {
                return String.Format("#{0} {1}.{2}", TransactionId, Controller, Action);
            }
        }

        private Uri m_routerUri;
        /// <summary>
        /// Batch collecting asynchronous calls while Batched is true. Dispatch sets it to null when
        /// it takes the batch, and it is guarded by locking m_dispatchTimer.
        /// </summary>
        private Batch m_currentBatch;
        /// <summary>
        /// One-shot timer. Each queued call pushes its due time to DispatchPeriod from now.
        /// </summary>
        private System.Threading.Timer m_dispatchTimer;
        private int m_requestTimeout;

        //Tests props 
        internal static int InternalTestsResponseDelay = 0;
        /// <summary>
        /// Milliseconds to sleep before reading a response body; 0 disables the delay.
        /// </summary>
        internal static int InternalTestsReadResponseDelay = 0;

        /// <summary>
        /// Milliseconds given to WebRequest.Timeout. -1 means no timeout, lower values are
        /// rejected, and the default is 120000, two minutes.
        /// </summary>
        public int RequestTimeout {
            get { return m_requestTimeout; }
            set {
                if (value < -1) throw new ArgumentOutOfRangeException("value");
                m_requestTimeout = value;
            }
        }

        /// <summary>
        /// When true, asynchronous calls share the current batch; when false, each gets its own
        /// batch, sent at once. Synchronous calls always use their own batch.
        /// </summary>
        public bool Batched { get; set; }

        public Uri RouterUri {
            get {
                return m_routerUri;
            }
        }

        private static readonly Dictionary<string, object> EmptyArgs = new Dictionary<string, object>();
        /// <summary>
        /// Quiet period in milliseconds before a shared batch is sent.
        /// </summary>
        private static readonly int DispatchPeriod = 1000;
        /// <summary>
        /// Starts at 1 and is incremented before use, so the first request gets tid 2. Interlocked
        /// keeps ids unique across threads.
        /// </summary>
        private int m_lastTransactionId = 1;

        /// <summary>
        /// The timer is created with no due time, so it does not fire until a call is queued.
        /// </summary>
        protected RpcConnection(Uri routerUri) {
            if (routerUri == null)
                throw new ArgumentNullException("routerUri");
            m_routerUri = routerUri;
            Batched = true;
            m_requestTimeout = 120000;
            m_dispatchTimer = new Timer(Dispatch);
        }

        /// <summary>
        /// Empty names throw ArgumentNullException, null args become the shared empty dictionary,
        /// and a null return type becomes object. The returned handle must be passed to EndRequest
        /// to get the result or the error.
        /// </summary>
        protected IAsyncResult BeginRequest(string controller, String action, IDictionary<string, object> args, Type returnType, AsyncCallback callback, Object state) {
            if (string.IsNullOrEmpty(controller))
                throw new ArgumentNullException("controller");
            if (string.IsNullOrEmpty(action))
                throw new ArgumentNullException("action");
            if (args == null)
                args = EmptyArgs;
            if (returnType == null)
                returnType = typeof(Object);

            int transactionId = Interlocked.Increment(ref m_lastTransactionId);

            var request = new OutgoingRequest() {
                Arguments = args ?? OutgoingRequest.EmptyArguments,
                TransactionId = transactionId,
                Type = "rpc",
                Action = action,
                Controller = controller
            };

            IAsyncResult result = BatchRequestAsync(request, returnType, callback, state);

            return result;
        }

        /// <summary>
        /// Same preparation as BeginRequest, but it sends its own batch on this thread and blocks
        /// until the response is bound, whatever Batched says.
        /// </summary>
        protected Object Request(string controller, String action, IDictionary<string, object> arguments, Type returnType) {
            if (string.IsNullOrEmpty(controller))
                throw new ArgumentNullException("controller");
            if (string.IsNullOrEmpty(action))
                throw new ArgumentNullException("action");
            if (arguments == null) 
                arguments = EmptyArgs;
            if (returnType == null)
                returnType = typeof(Object);

            int transactionId = Interlocked.Increment(ref m_lastTransactionId);
            var request = new OutgoingRequest() {
                Arguments = arguments,
                TransactionId = transactionId,
                Type = "rpc",
                Action = action,
                Controller = controller
            };

            //batcher
            Object result = BatchRequestSync(request, returnType);
            return result;
        }

        /// <summary>
        /// Waits for the batch, rethrows a batch-level failure first, then the request's remote
        /// error, and only then deserializes the stored JSON.
        /// </summary>
        protected Object EndRequest(IAsyncResult result) {
            if (result == null)
                throw new ArgumentNullException("result");

            AsyncRequestResult res = result as AsyncRequestResult;
            if (res == null) {
                throw new ArgumentException("Argument is not valid async result");
            }

            if (res.Batch == null)
                throw new ArgumentException("Request is in invalid state. Batch is not started for this request (even when Batched=false it will create batch per request)");

            res.Batch.EndInvoke();

            // bind result
            if (res.Error != null) {
                ReflectionExtentions.TryToPreserveStackTrace(res.Error);
                throw res.Error;
            }

            JsonString json = res.Result;
            // If no response carried this request's tid, json is null and Deserialize throws
            // ArgumentNullException.
            return Deserialize(res.ResultType, json);
        }

        /// <summary>
        /// Delegates to Batch.Abort. A request whose batch has not started is dropped alone, but
        /// aborting one request of a batch in flight fails every request in it.
        /// </summary>
        protected bool AbortRequest(IAsyncResult result) {
            if (result == null)
                throw new ArgumentNullException("result");

            AsyncRequestResult res = result as AsyncRequestResult;
            if (res == null) {
                throw new ArgumentException("Argument is not valid asyncResult result");
            }
            if (res.Batch == null) {
                throw new ArgumentException("Request is in invalid state. Batch is not set");
            }
            return res.Batch.Abort(res);
        }

        private Object BatchRequestSync(OutgoingRequest request, Type returnType) {
            var batch = new Batch(this);
            batch.Add(request, returnType, null, null);
            batch.Execute(true);            

            AsyncRequestResult async = request.AsyncResult;
            // A remote error for this request takes precedence over the batch-level error.
            var error = async.Error ?? batch.Error;
            if (error != null) {
                ReflectionExtentions.TryToPreserveStackTrace(error);
                throw error;
            }

            JsonString json = async.Result;
            Object result = Deserialize(async.ResultType, json);
            return result;
        }

        private IAsyncResult BatchRequestAsync(OutgoingRequest request, Type resultType, AsyncCallback callback, Object state) {
            IAsyncResult result = null;

            if (Batched == false) {
                var batch = new Batch(this);
                result = batch.Add(request, resultType, callback, state);
                batch.Execute(false);
            } else {
                // the timer takes the current batch under the same lock
                lock (m_dispatchTimer) {
                    if (m_currentBatch == null) {
                        m_currentBatch = new Batch(this);
                    }
                    result = m_currentBatch.Add(request, resultType, callback, state);
                    // Restarting the timer on every add delays sending: with calls arriving every
                    // 500 ms, the batch keeps growing and goes out 1000 ms after the last one.
                    m_dispatchTimer.Change(DispatchPeriod, Timeout.Infinite);
                }
            }
            return result;
        }

        /// <summary>
        /// Timer callback with null state. It takes and clears the shared batch under the same lock
        /// Add uses, so later calls start a fresh batch, and a missing or empty batch is skipped.
        /// </summary>
        private void Dispatch(object state) {
            // Resolve state
            var batch = state as Batch;

            if (batch == null) 
                lock (m_dispatchTimer)
                    batch = Interlocked.Exchange(ref m_currentBatch, null);

            if (batch == null || batch.Requests.Count == 0)
                return;

            batch.Execute(false);
        }

        /// <summary>
        /// Virtual so derived connections can change how result JSON becomes objects. A null json
        /// throws.
        /// </summary>
        protected internal virtual Object Deserialize(Type type, JsonString json) {
            if (type == null)
                throw new ArgumentNullException("type");
            if (json == null)
                throw new ArgumentNullException("json");

            var serializer = new JsonSerializer(type);
            var result = serializer.ReadObject(json);
            return result;
        }

        public override String ToString() {
            // Doubled braces print literal braces around the router URI.
            return String.Format("{{rest: {0}}}", RouterUri);
        }

        private bool IsErrorResult(object p) {
            if (!(p is IDictionary<string, object>))
                return false;
            var result = p as IDictionary<string, object>;
            if (result.ContainsKey("message") && result.ContainsKey("stackTrace") && result.ContainsKey("name")) {
                return true;
            }
            return false;
        }

        private System.Exception GetErrorFromResult(object p) {
            if (!(p is IDictionary<string, object>)) return null;
            var result = p as IDictionary<string, object>;
            return new System.Exception(result["message"] as string ?? "an error");
        }

    }
}
