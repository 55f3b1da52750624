/*
 * Maps an action name from configuration to the Type of the class that implements that action,
 * with one switch label per supported key. The name is lower-cased before matching, so keys are
 * case-insensitive. Creating an instance from the returned Type is left to the caller. A null name
 * throws from the ToLower call before any label is tried.
 */
using System;

using Dorvetra.IntegrationAgent.Configuration.Actions;
using Dorvetra.IntegrationAgent.Configuration.Actions.CustomerSpecific.ONE;
using Dorvetra.IntegrationAgent.Configuration.Actions.CustomerSpecific.Pellarel;
using Dorvetra.IntegrationAgent.Configuration.Actions.PivotDataFormAction;
using Dorvetra.IntegrationAgent.Configuration.Actions.PivotFormChangesAction;


namespace Dorvetra.IntegrationAgent.Configuration
{
	/// <summary>
	/// Has no fields or state. Its single static method can be called without creating an instance
	/// or doing any setup first.
	/// </summary>
	internal class ActionHelper
	{
		//Internal function to return the correct action subclass type
		public static Type GetActionType(string action)
		{
			// Some keys differ from their type names, for example "createesabinvoice".
			// Configuration must use the key, and renaming a type leaves its key unchanged.
			switch (action.ToLower())
			{
			// The generic key "action" maps to CustomAction. Because the input is lower-cased
			// first, "Action" and "ACTION" also land here.
			case "action":
				return typeof(CustomAction);
			// Most keys are the type name lower-cased without its Action suffix. For example,
			// AddGroupsForUserAction becomes "addgroupsforuser".
			case "addgroupsforuser":
				return typeof(AddGroupsForUserAction);
			case "attachmentquery":
				return typeof(AttachmentQueryAction);
			case "cache":
				return typeof(CacheAction);
			case "callws":
				return typeof(CallWSAction);
			case "createesabinvoice":
				return typeof(CreateBelromexInvoiceAction);
			case "createexcel":
				return typeof(CreateExcelAction);
			case "createfile":
				return typeof(CreateFileAction);
			case "createmovexxmlfile":
				return typeof(CreateMovexXmlFileAction);
			case "delay":
				return typeof(DelayAction);
			case "directorygroupsync":
				return typeof(DirectoryGroupSyncAction);
			case "directoryusergroupsync":
				return typeof(DirectoryUserGroupSyncAction);
			case "directoryusersync":
				return typeof(DirectoryUserSyncAction);
			case "dumpcache":
				return typeof(DumpCacheAction);
			case "dumpquery":
				return typeof(DumpQueryAction);
			case "error":
				return typeof(ErrorAction);
			case "filter":
				return typeof(FilterAction);
			case "foreach":
				return typeof(ForeachAction);
			case "generatefile":
				return typeof(GenerateFileAction);
			case "getbalilist":
				return typeof(GetBaliListAction);
			case "httprequest":
				return typeof(HttpRequestAction);
			case "join":
				return typeof(JoinAction);
			// From here the labels are not in alphabetical order. Order has no effect, because
			// each label is a distinct constant, so a new label can go anywhere in the switch.
			case "invokerestapi":
				return typeof(InvokeRestAPIAction);
			case "invokewebservice":
				return typeof(InvokeWebServiceAction);
			case "log":
				return typeof(LogAction);
			case "numberserie":
				return typeof(NumberSerieAction);
			case "on":
				return typeof(OnAction);
			case "parseplocklista":
				return typeof(ParsePlocklistaAction);
			case "query":
				return typeof(QueryAction);
			case "random":
				return typeof(RandomAction);
			case "replicatecognosdata":
				return typeof(ReplicateCognosDataAction);
			case "replicatedataset":
				return typeof(ReplicateDatasetAction);
			case "replicatevalueset":
				return typeof(ReplicateValueSetAction);
			// Here the key abbreviates the type name: RabbitMQSendMessageAction is reached only by
			// "rmqsendmessage", not "rabbitmqsendmessage".
			case "rmqsendmessage":
				return typeof(RabbitMQSendMessageAction);
			case "runprocess":
				return typeof(RunProcessAction);
			case "uploadfiletoinstance":
				return typeof(UploadFileToInstanceAction);
			case "sendmessage":
				return typeof(SendMessageAction);
			case "sendxmlmessage":
				return typeof(SendXmlMessageAction);
			case "signal":
				return typeof(SignalAction);
			case "signalreply":
				return typeof(SignalReplyAction);
			case "sleep":
				return typeof(SleepAction);
			case "union":
				return typeof(UnionAction);
			case "updateformfield":
				return typeof(UpdateFormFieldAction);
			case "pivotdataform":
				return typeof(PivotDataFormAction);
			case "pivotformchanges":
				return typeof(PivotFormChangesAction);
			case "dumpformchanges":
				return typeof(DumpFormChangesAction);
			// Unknown action names return null rather than throwing, so callers must check for
			// null before creating an instance. A new action type is unreachable until a
			// lower-case label is added here.
			default:
				// An empty string also ends here, since "" matches no label.
				return null;
			}
		}
	}
}
