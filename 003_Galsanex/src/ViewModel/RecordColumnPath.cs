/*
 * Links trait nodes into a chain that describes a column path through related records. Each node
 * holds a Trait and its Previous and Next neighbours. First and Last walk the chain recursively.
 * TraitPath joins the trait ids from this node to the end with "|", and ToDisplayPath joins the
 * trait names the same way. Icon and color fall back to earlier nodes. Clone copies only the
 * traits, and the static helpers hand path strings to RelationalFilterPath.
 */
using System.Text;

using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;

namespace Galsanex.ViewModel
{
   public class RecordColumnPath
   {
      protected const string TraitPathSeparator = "|";
      public const string TraitDelimiter = TraitPathSeparator;

      private string? _displayPath;
      private RecordColumnPath? _next;
      private string? _parentColor;
      private AppIcon? _parentIcon;
      private RecordColumnPath? _previous;
      private string? _traitPath;

      public RecordColumnPath(Trait trait, RecordColumnPath? previous = null, RecordColumnPath? next = null)
      {
         // Previous is set before Next so that the Next setter can reject a node passed as both
         // neighbours.
         Previous = previous;
         Trait = trait;
         Next = next;
      }

      /// <summary>
      /// A node of a related path that also names the root record type trait the path hangs from:
      /// its trait id and its index among that trait's placements on the record type.
      /// </summary>
      public RecordColumnPath(Trait trait, RecordColumnPath? previous, (uint Index, string TraitId) root)
         : this(trait, previous)
      {
         Root = root;
      }

      /// <summary>
      /// Null for nodes built without a root.
      /// </summary>
      public (uint Index, string TraitId)? Root { get; }

      public RecordColumnPath? Next
      {
         get { return _next; }
         set
         {
            // The check rejects only this node itself or its own Previous. Setting Next does not
            // set the other node's Previous, so callers must link both sides.
            if (value is not null)
            {
               if (value == this || value == Previous)
               {
                  throw new InvalidOperationException("Invalid next value");
               }
            }

            _next = value;
         }
      }

      public RecordColumnPath? Previous
      {
         get { return _previous; }
         set
         {
            if (value is not null)
            {
               if (value == this || value == Next)
               {
                  throw new InvalidOperationException("Invalid previous value");
               }
            }

            _previous = value;
         }
      }

      public Trait Trait { get; }

      public RecordColumnPath First
      {
         get
         {
            if (Previous is not null)
            {
               return Previous.First;
            }

            return this;
         }
      }

      public AppIcon? ParentIcon
      {
         // Takes the value from the nearest earlier node that has one set. The result is null when
         // no node up to First has a value.
         get => _parentIcon ?? Previous?.ParentIcon;
         set => _parentIcon = value;
      }

      public string? ParentColor
      {
         get => _parentColor ?? Previous?.ParentColor;
         set => _parentColor = value;
      }

      public RecordColumnPath Last
      {
         get
         {
            if (Next is not null)
            {
               return Next.Last;
            }

            return this;
         }
      }

      public string TraitPath
      {
         // Built on first read and cached, so changes to Next made afterwards are not reflected.
         get { return (_traitPath ??= GetTraitPath()); }
      }

      /// <summary>
      /// Counts this node and every node after it. In a chain A to B to C, A gives 3 and B gives 2.
      /// </summary>
      public int PathLength
      {
         get
         {
            RecordColumnPath? current = this;
            int i = 0;
            while (current is not null)
            {
               current = current.Next;
               ++i;
            }

            return i;
         }
      }

      public string ToDisplayPath(string? separator = null)
      {
         // The first result is cached. A later call with a different separator still returns the
         // text built with the first separator.
         if (_displayPath is not null)
         {
            return _displayPath;
         }

         if (separator is null)
         {
            separator = " -> ";
         }

         RecordColumnPath? currentPath = this;
         StringBuilder sb = new StringBuilder();
         while (currentPath is not null)
         {
            if (sb.Length != 0)
            {
               sb.Append(separator);
            }

            // Names run from this node to the end, giving for example "A -> B" with the default
            // separator.
            sb.Append(currentPath.Trait.Name);

            currentPath = currentPath.Next;
         }

         _displayPath = sb.ToString();

         return _displayPath;
      }

      private string GetTraitPath()
      {
         RecordColumnPath? cur = this;
         StringBuilder sb = new StringBuilder();
         while (cur is not null)
         {
            if (sb.Length != 0)
            {
               sb.Append(TraitPathSeparator);
            }
            // Ids from this node onward, for example "a|b|c".
            sb.Append(cur.Trait.Id);
            cur = cur.Next;
         }

         return sb.ToString();
      }

      /// <summary>
      /// The copy starts at this node; nodes before it are not copied. Root, parent icon and parent
      /// color are not carried over, and the copies' Previous links stay null.
      /// </summary>
      public RecordColumnPath? Clone()
      {
         RecordColumnPath? current = this;
         RecordColumnPath? first = null;
         while (current is not null)
         {
            RecordColumnPath rcp = new RecordColumnPath(current.Trait);
            if (first is null)
            {
               first = rcp;
            }
            else
            {
               // Last walks the new chain from its start on every step, so each append walks the
               // whole copy so far.
               first.Last.Next = rcp;
            }

            current = current.Next;
         }

         return first;
      }

      //  Workaround for ambiguous extension methods
      public static string[] GetTraitIdsFromPathString(string columnItem2) => RelationalFilterPath.GetTraitIdsFromPathString(columnItem2);
      public static string ToTraitPathString(string traitId, params string[] traitIds) => RelationalFilterPath.ToTraitPathString(traitId, traitIds);
      public static string ToTraitPathString(Trait trait, params Trait[] traits) => RelationalFilterPath.ToTraitPathString(trait, traits);
   }
}
