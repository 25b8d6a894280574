/*
 * Fetches all remote projects with GET "/tasks" and deserializes the reply into a list of
 * RemoteProjectData. When the date check is enabled, any CreatedAt or UpdatedAt string that does
 * not parse is replaced with the current time, formatted by DateTimeUtils. Any exception while
 * reading, deserializing or checking is logged and turns into an empty list, so parse failures
 * never reach the caller as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Project.Remote.Model;
using Sydenor.Backend.Utils;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;

namespace Sydenor.Backend.Project
{
    internal class GetRemoteProjectsApiGatewayOperation : BaseUgcApiGatewayOperation<List<RemoteProjectData>>
    {
        /// <summary>
        /// Set once in the constructor and on by default. It decides whether NullCheckDates runs on
        /// the parsed list.
        /// </summary>
        private readonly bool nullCheckDates;

        private const string TasksUriPath = "/tasks";

        public GetRemoteProjectsApiGatewayOperation(bool nullCheckDates = true, CancellationToken cancellationToken = default)
            : base(HttpMethod.Get, TasksUriPath, cancellationToken: cancellationToken)
        {
            this.nullCheckDates = nullCheckDates;
            Timeout = TimeSpan.FromSeconds(30);
            AcceptJsonAsResponse = true;
        }

        protected override async Task<List<RemoteProjectData>> ParseResponseAsync(HttpResponseMessage response)
        {
            // The catch covers the read, the deserialization and the date repair. If any of them
            // fails, the whole result becomes an empty list.
            try {
                string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                List<RemoteProjectData> retData = content.ToObject<List<RemoteProjectData>>();
                if (nullCheckDates) {
                    NullCheckDates(retData);
                }

                return retData;
            } catch (Exception e) {
                Log.Error(e);
                return new List<RemoteProjectData>();
            }
        }

        /// <summary>
        /// DateTimeOffset.Parse is used only as a validity test, and its result is discarded. A
        /// null string makes it throw ArgumentNullException and a malformed one makes it throw
        /// FormatException; the bare catch handles both. For example, an UpdatedAt of "yesterday"
        /// is overwritten with now, while valid dates stay as they are.
        /// </summary>
        private void NullCheckDates(List<RemoteProjectData> retData)
        {
            foreach (var item in retData) {
                try {
                    DateTimeOffset.Parse(item.CreatedAt, CultureInfo.InvariantCulture);
                } catch {
                    item.CreatedAt = DateTimeUtils.FormatActivityRecordDateTimeUtc(DateTimeOffset.Now);
                }
                try {
                    DateTimeOffset.Parse(item.UpdatedAt, CultureInfo.InvariantCulture);
                } catch {
                    item.UpdatedAt = DateTimeUtils.FormatActivityRecordDateTimeUtc(DateTimeOffset.Now);
                }
            }
        }
    }
}
