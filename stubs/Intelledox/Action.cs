// Stand-in for the host platform's SDK: the workflow action base class, its registry and the run-time objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.UI.WebControls;
using Intelledox.Controller;
using Intelledox.Model;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;

namespace Intelledox.Action
{
    public enum ActionResultType { Success, Failed, Error }

    public class ActionTypeInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        // Registered inputs and outputs, by id, with their names.
        public Dictionary<Guid, string> Attributes { get; } = new Dictionary<Guid, string>();
        public Dictionary<Guid, string> Outputs { get; } = new Dictionary<Guid, string>();
    }

    public abstract class ActionProvider
    {
        public static readonly Dictionary<Guid, ActionTypeInfo> ActionTypes = new Dictionary<Guid, ActionTypeInfo>();

        protected void RegisterActionType(Guid actionTypeId, string name, bool hidden)
        {
            ActionTypes[actionTypeId] = new ActionTypeInfo { Id = actionTypeId, Name = name };
        }

        protected void RegisterActionAttribute(Guid actionTypeId, Guid attributeId, string name, int maxValues, bool required)
        {
            ActionTypes[actionTypeId].Attributes[attributeId] = name;
        }

        protected void RegisterActionOutput(Guid actionTypeId, Guid outputId, string name)
        {
            ActionTypes[actionTypeId].Outputs[outputId] = name;
        }

        protected void RegisterConnectorSettingsType(Guid settingsType, string name)
        {
            ConnectorSettingsElementTypeController.SettingsTypes[settingsType] = name;
        }

        protected void RegisterConnectorSettingsElementType(Guid id, Guid settingsType, string name, bool encrypted, int sortOrder, string defaultValue)
        {
            ConnectorSettingsElementTypeController.Register(id, settingsType, name, defaultValue);
        }

        public abstract Guid ActionTypeID();
        public abstract ActionResult Run(ActionProperties properties);
        public abstract bool SupportsRun();
        public abstract bool SupportsUI();

        public virtual WebControl CustomUI(ActionProperties properties)
        {
            return null;
        }
    }
}

namespace Intelledox.QAWizard
{
    public enum MessageLevel { Info, Warning, Error }

    public enum AnswerFileFormat { MasterVersion }

    public class Message
    {
        public Message(string text, MessageLevel level)
        {
            Text = text;
            Level = level;
        }

        public string Text { get; private set; }
        public MessageLevel Level { get; private set; }
    }

    public class ActionResult
    {
        public Intelledox.Action.ActionResultType Result { get; set; }
        public List<ActionOutput> Outputs { get; set; } = new List<ActionOutput>();
    }

    public class RoutingType
    {
        public Guid RoutingTypeId { get; set; }
    }

    public class ActionModel
    {
        public string Name { get; set; }
        public RoutingType Type { get; set; }
    }

    public class WorkflowAction
    {
        public ActionModel ActionModel { get; set; }
    }

    public class ActionProperties
    {
        public Guid BusinessUnitGuid { get; set; }
        public Guid UserGuid { get; set; }
        public Guid JobGuid { get; set; }
        public WorkflowAction Action { get; set; }
        public WizardSession Wizard { get; set; }
        public List<ActionInput> ActionInputs { get; } = new List<ActionInput>();
        public List<Document> Documents { get; } = new List<Document>();
        public Dictionary<Document, byte[]> DocumentContents { get; } = new Dictionary<Document, byte[]>();
        public List<string> Messages { get; } = new List<string>();

        public Stream GetDocumentStream(Document document)
        {
            return new MemoryStream(DocumentContents[document], false);
        }

        public void AddMessage(string message)
        {
            Messages.Add(message);
        }

        public void AddMessage(string message, string source)
        {
            Messages.Add(source + ": " + message);
        }
    }

    public class DocumentTemplate
    {
        public Guid DocumentGuid { get; set; }
    }

    public class WizardDocument
    {
        public DocumentTemplate DocumentTemplateModel { get; set; }
    }

    public class WizardFragment
    {
        public List<WizardDocument> Documents { get; } = new List<WizardDocument>();
        public List<Question> Questions { get; } = new List<Question>();
    }

    public class WizardSession : WizardFragment
    {
        public Guid ProjectGuid { get; set; }
        // The form's answer file, as the host keeps it.
        public string AnswerFile { get; set; }
        public List<Message> Messages { get; } = new List<Message>();

        public void AddMessage(Message message)
        {
            Messages.Add(message);
        }

        public string WizardToString(AnswerFileFormat format)
        {
            return AnswerFile;
        }
    }
}

namespace Intelledox.QAWizard.Design
{
    public enum QuestionDisplayType { Default, File, FileUpload, Image }

    public static class QuestionType
    {
        public enum QuestionTypeEnum { Text, FilePoster, Upload }
    }

    public class QuestionModel
    {
        public QuestionType.QuestionTypeEnum QuestionTypeID { get; set; }
        public QuestionDisplayType DisplayType { get; set; }
    }

    public class Question
    {
        public QuestionModel QuestionModel { get; set; }
    }

    public class ContentLibraryQuestion : Question
    {
        public Guid ContentItemGuid { get; set; }
    }
}
