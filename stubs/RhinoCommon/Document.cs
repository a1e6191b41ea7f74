// Stand-in for RhinoCommon (a CAD system's SDK; not served): the document (RhinoDoc), its tables and its events.
// Only the members src/ calls, written from its callers. Exact: object/layer/linetype/hatch pattern/dim style/
// instance definition/group tables, attributes, selection, the events raised where Rhino raises them.
// Approximate: an undo record is only numbered (nothing in src/ undoes).
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public partial class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; set; }

        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;

        private uint _undoSerial;
        private uint _openUndo;

        private RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Layers = new LayerTable();
            Linetypes = new LinetypeTable();
            HatchPatterns = new HatchPatternTable();
            DimStyles = new DimStyleTable();
            InstanceDefinitions = new InstanceDefinitionTable();
            Groups = new GroupTable();
        }

        /// <summary>A new document without a window (the template is not read: the stand-in has no .3dm reader).</summary>
        public static RhinoDoc CreateHeadless(string templatePath)
        {
            var doc = new RhinoDoc();
            NewDocument?.Invoke(null, new DocumentEventArgs(doc));
            return doc;
        }

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public LinetypeTable Linetypes { get; }
        public HatchPatternTable HatchPatterns { get; }
        public DimStyleTable DimStyles { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public GroupTable Groups { get; }
        public double ModelAbsoluteTolerance { get; set; } = 0.001;

        public ObjectAttributes CreateDefaultAttributes() => new() { LayerIndex = Layers.CurrentLayerIndex };

        public uint BeginUndoRecord(string description) => _openUndo != 0 ? 0 : _openUndo = ++_undoSerial;
        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (undoRecordSerialNumber == 0 || undoRecordSerialNumber != _openUndo) return false;
            _openUndo = 0;
            return true;
        }

        internal void RaiseAdd(RhinoObject o) => AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
        internal void RaiseDelete(RhinoObject o) => DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
        internal void RaiseReplace(RhinoObject oldObj, RhinoObject newObj) => ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(this, oldObj, newObj));
        internal void RaiseModify(RhinoObject o) => ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs(this, o));
        /// <summary>
        /// The args carry only the document here. Rhino's selection event args also list the
        /// objects whose selection changed.
        /// </summary>
        internal void RaiseSelect(bool on) => (on ? SelectObjects : DeselectObjects)?.Invoke(this, new RhinoObjectSelectionEventArgs(this));
        internal void RaiseEndOpen() => EndOpenDocument?.Invoke(this, new DocumentOpenEventArgs(this));
    }

    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc) => Document = doc;
        public RhinoDoc Document { get; }
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc doc) : base(doc) { }
    }
}

namespace Rhino.DocObjects
{
    public partial class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject o) => TheObject = o;
        public RhinoObject TheObject { get; }
        public Guid ObjectId => TheObject.Id;
    }

    public partial class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoDoc doc, RhinoObject oldObj, RhinoObject newObj) { Document = doc; OldRhinoObject = oldObj; NewRhinoObject = newObj; }
        public RhinoDoc Document { get; }
        public RhinoObject OldRhinoObject { get; }
        public RhinoObject NewRhinoObject { get; }
    }

    public partial class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoDoc doc, RhinoObject o) { Document = doc; RhinoObject = o; }
        public RhinoDoc Document { get; }
        public RhinoObject RhinoObject { get; }
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(RhinoDoc doc) => Document = doc;
        public RhinoDoc Document { get; }
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        public RhinoDoc Document { get; }
    }
}
