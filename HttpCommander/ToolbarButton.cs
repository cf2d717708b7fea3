/*
 * Models a toolbar button as an enum value plus a view mode, and keeps buttons in a collection.
 * The collection drops None, ignores repeats of a button already present, and never lets a
 * separator start the list or follow another separator. Each button serializes to JSON as its view
 * and its enum name. ToString yields the "Name" or "Name:view" text that the toolbar list
 * converter writes back into configuration. Add and enumeration both lock on the collection
 * instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.ComponentModel;
using System.Web;
using Newtonsoft.Json;

namespace HttpCommander
{
	[Serializable]
	[PersistChildren(false), DefaultProperty("Button"), ParseChildren(false)]
	[JsonObject(MemberSerialization.OptIn)]
	public sealed class ToolbarButton : IEquatable<ToolbarButton>
	{
		[DefaultValue(ToolbarButtons.None), Description("Button name.")]
		[JsonIgnore]
		public ToolbarButtons Button
		{
			get; 
			set;
		}

		[JsonProperty("view"), Description("Button view mode."), DefaultValue(ToolbarButtonViewModes.Default)]
		public ToolbarButtonViewModes View
		{
			get;
			set;
		}

		[JsonProperty("name")]
		public string Name
		{
			get
			{
				// Derived from Button rather than stored, so the button's name is still sent in
				// JSON even though Button itself is ignored.
				return Button.ToString();
			}
		}

		public ToolbarButton() { }

		public ToolbarButton(ToolbarButtons button, ToolbarButtonViewModes view)
		{
			this.Button = button;
			this.View = view;
		}


		/// <summary>
		/// None gives an empty string, and a separator or the Default view gives the bare enum
		/// name. Any other view appends a colon and the lower-cased view name.
		/// </summary>
		public override string ToString()
		{
			if (this.Button == ToolbarButtons.None)
				return string.Empty;

			var res = new StringBuilder(Enum.GetName(typeof(ToolbarButtons), this.Button));
			if (this.Button == ToolbarButtons.Separator || this.View == ToolbarButtonViewModes.Default)
				return res.ToString();

			return res.Append(":").Append(Enum.GetName(typeof(ToolbarButtonViewModes), this.View).ToLower()).ToString();
		}

		public bool Equals(ToolbarButton other)
		{
			return other != null && this.Button == other.Button && this.View == other.View;
		}
	}

	public sealed class ToolbarButtonCollection : IEnumerable<ToolbarButton>
	{
		List<ToolbarButton> buttons;
		object lockObject = new object();

		public ToolbarButtonCollection()
		{			
			this.buttons = new List<ToolbarButton>();
		}

		/// <summary>
		/// Copies by re-adding each button's enum value and view, so the new collection holds fresh
		/// ToolbarButton objects and the same filtering rules apply.
		/// </summary>
		public ToolbarButtonCollection(ToolbarButtonCollection other)
		{			
			this.buttons = new List<ToolbarButton>();
			if(other != null && other.Count > 0)
			{
				foreach(var but in other)
				{
					this.Add(but.Button, but.View);
				}
			}
		}

		public ToolbarButton this[int i]
		{
			get
			{
				if(i < 0 || i >= this.buttons.Count)
					return null;
				return this.buttons[i];
			}
		}

		public void Clear()
		{
			this.buttons.Clear();
		}

		public int Count
		{
			get { return this.buttons.Count; }
		}

		/// <summary>
		/// Keeps the first instance of each non-separator button, so a later duplicate with a
		/// different view is ignored rather than replacing it. A separator is appended only after a
		/// non-separator, so the list cannot begin with one or hold two in a row, though it can end
		/// with one.
		/// </summary>
		public void Add(ToolbarButton button)
		{
			lock (this)
			{
				if (button == null || button.Button == ToolbarButtons.None)
					return;

				if (button.Button == ToolbarButtons.Separator)
				{
					if (this.buttons.Count > 0 && this.buttons[this.buttons.Count - 1].Button != ToolbarButtons.Separator)
						this.buttons.Add(button);
					return;
				}

				if (!this.buttons.Exists(b => b.Button == button.Button))
					this.buttons.Add(button);
			}
		}

		public void Add(ToolbarButtons button, ToolbarButtonViewModes view)
		{
			lock (this)
			{
				if (button == ToolbarButtons.None)
					return;

				if (button == ToolbarButtons.Separator)
				{
					if (this.buttons.Count > 0 && this.buttons[this.buttons.Count - 1].Button != ToolbarButtons.Separator)
						this.buttons.Add(new ToolbarButton(button, view));
					return;
				}

				if (!this.buttons.Exists(b => b.Button == button))
					this.buttons.Add(new ToolbarButton(button, view));
			}
		}

		#region IEnumerable<ToolbarButton> Members

		/// <summary>
		/// Because this is an iterator, the lock is held from the first MoveNext until the loop
		/// ends or the enumerator is disposed. Add calls from other threads wait until then. The
		/// count is read once at the start.
		/// </summary>
		IEnumerator<ToolbarButton> GetEnumeratorImpl()
		{
			lock (this)
			{
				int count = this.buttons.Count;
				for (int i = 0; i < count; i++)
					yield return this.buttons[i];
			}
		}

		public IEnumerator<ToolbarButton> GetEnumerator()
		{
			return GetEnumeratorImpl();
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumeratorImpl();
		}

		#endregion

	}
}
