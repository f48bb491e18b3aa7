/*
 * Wraps a 1D or 2D array so that WPF bindings to its indexer refresh on writes: each indexer set
 * raises PropertyChanged for "Item[]", and SuspendNotifications/ResumeNotifications batch many
 * writes into one event. The 2D wrapper also accepts a "c1-c2" string index.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace CoefficientViewer
{
	public class BindableArray<T> : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		void Notify(string property)
		{
			// While suspended, changes are dropped rather than queued; ResumeNotifications raises
			// one catch-up event.
			if (this.notificationsSuspended)
				return;
			var h = this.PropertyChanged;
			if (h != null)
				h(this, new PropertyChangedEventArgs(property));
		}

		private T[] data;
		private bool notificationsSuspended;
		public T this[int c]
		{
			get
			{
				return this.data[c];
			}
			set
			{
				this.data[c] = value;
				// "Item[]" is the property name WPF uses for indexer bindings, so every bound
				// index refreshes, not just c.
				this.Notify("Item[]");
			}
		}
		public void SuspendNotifications()
		{
			this.notificationsSuspended = true;
		}
		public void ResumeNotifications()
		{
			this.notificationsSuspended = false;
			this.Notify("Item[]");
		}

		public BindableArray(int size)
		{
			this.data = new T[size];
		}

		/// <summary>
		/// Returns the wrapped array itself, so writes made through it raise no notification.
		/// </summary>
		public static implicit operator T[](BindableArray<T> a)
		{
			return a.data;
		}
	}

	public class Bindable2DArray<T> : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		void Notify(string property)
		{
			if (this.notificationsSuspended)
				return;
			var h = this.PropertyChanged;
			if (h != null)
				h(this, new PropertyChangedEventArgs(property));
		}

		private T[,] data;
		private bool notificationsSuspended;
		public T this[int c1, int c2]
		{
			get
			{
				return this.data[c1, c2];
			}
			set
			{
				this.data[c1, c2] = value;
				this.Notify("Item[]");
			}
		}
		public string GetStringIndex(int c1, int c2)
		{
			return c1.ToString() + "-" + c2.ToString();
		}
		private void SplitIndex(string index, out int c1, out int c2)
		{
			// "3-7" gives 3 and 7. A negative index such as "-1-2" splits into three parts and is
			// rejected, and non-numeric parts make int.Parse throw.
			string[] parts = index.Split('-');
			if (parts.Length != 2)
				throw new ArgumentException("The provided index is not valid");
			c1 = int.Parse(parts[0]);
			c2 = int.Parse(parts[1]);
		}
		public T this[string index]
		{
			get
			{
				int c1, c2;
				this.SplitIndex(index, out c1, out c2);
				return this.data[c1, c2];
			}
			set
			{
				int c1, c2;
				this.SplitIndex(index, out c1, out c2);
				this.data[c1, c2] = value;
				this.Notify("Item[]");
			}
		}

		public void SuspendNotifications()
		{
			this.notificationsSuspended = true;
		}
		public void ResumeNotifications()
		{
			this.notificationsSuspended = false;
			this.Notify("Item[]");
		}

		public Bindable2DArray(int size1, int size2)
		{
			this.data = new T[size1, size2];
		}

		public static implicit operator T[,](Bindable2DArray<T> a)
		{
			return a.data;
		}
	}
}
