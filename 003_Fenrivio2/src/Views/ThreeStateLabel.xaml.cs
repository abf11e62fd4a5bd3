/*
 * Displays a nullable boolean as one of three text-and-colour pairs, each settable through
 * dependency properties. Every property change runs the shared StateChanged callback. It picks the
 * pair matching State and pushes it into a private view model that serves as the control's
 * DataContext. The constructor runs the same callback once, so the defaults appear before any
 * property is set.
 */
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;
using Fenrivio.Util;

namespace Fenrivio2.Views
{
	public partial class ThreeStateLabel
	{
		/// <summary>
		/// Holds only what is on screen: the control's dependency properties keep the configured
		/// texts and colours, and this model receives the selected pair.
		/// </summary>
		class ViewModel : INotifyPropertyChanged
		{
			string text = "?";

			public event PropertyChangedEventHandler PropertyChanged;

			public Brush Color
			{
				get { return color; }
				set { color = value; Notify("Color"); }
			}
			Brush color;

			public string Text
			{
				get { return text; }
				set { text = value; Notify("Text"); }
			}

			/// <summary>
			/// Raises two change notifications, first for Color and then for Text.
			/// </summary>
			internal void SetState (Brush color, string text)
			{
				Color = color;
				Text = text;
			}

			void Notify(string property)
			{
				var handler = PropertyChanged;
				if (handler != null)
					handler(this, new PropertyChangedEventArgs(property));
			}
		}

		/// <summary>
		/// All seven properties share StateChanged, so changing a text or colour also recomputes
		/// the display, not just changing State. The State default is false, so a fresh label shows
		/// "False" in red, set in the constructor, since no property has changed yet.
		/// </summary>
		static DependencyProperty StateProperty     = DependencyProperty.Register ("State",      typeof (bool?), typeof (ThreeStateLabel), new PropertyMetadata (false, StateChanged));
		static DependencyProperty TrueTextProperty  = DependencyProperty.Register ("TrueText",   typeof (string),  typeof (ThreeStateLabel), new PropertyMetadata ("True",  StateChanged));
		static DependencyProperty FalseTextProperty = DependencyProperty.Register ("FalseText",  typeof (string),  typeof (ThreeStateLabel), new PropertyMetadata ("False", StateChanged));
		static DependencyProperty NullTextProperty  = DependencyProperty.Register ("NullText",   typeof (string),  typeof (ThreeStateLabel), new PropertyMetadata ("?",     StateChanged));

		static DependencyProperty TrueColorProperty  = DependencyProperty.Register ("TrueColor",  typeof (Brush), typeof (ThreeStateLabel), new PropertyMetadata (Brushes.LimeGreen, StateChanged));
		static DependencyProperty FalseColorProperty = DependencyProperty.Register ("FalseColor", typeof (Brush), typeof (ThreeStateLabel), new PropertyMetadata (Brushes.Red,       StateChanged));
		/// <summary>
		/// NullColor defaults to null, so a null State shows "?" with no brush unless a colour is
		/// assigned.
		/// </summary>
		static DependencyProperty NullColorProperty  = DependencyProperty.Register ("NullColor",  typeof (Brush), typeof (ThreeStateLabel), new PropertyMetadata (null,               StateChanged));

		ViewModel viewModel = new ViewModel();

		public bool? State
		{
			get { return (bool?)GetValue (StateProperty); }
			set { SetValue (StateProperty, value); }
		}

		public string TrueText
		{
			get { return (string)GetValue (TrueTextProperty); }
			set { SetValue (TrueTextProperty, value); }
		}

		public string FalseText
		{
			get { return (string)GetValue (FalseTextProperty); }
			set { SetValue (FalseTextProperty, value); }
		}

		public string NullText
		{
			get { return (string)GetValue (NullTextProperty); }
			set { SetValue (NullTextProperty, value); }
		}

		public Brush TrueColor
		{
			get { return (Brush)GetValue (TrueColorProperty); }
			set { SetValue (TrueColorProperty, value); }
		}

		public Brush FalseColor
		{
			get { return (Brush)GetValue (FalseColorProperty); }
			set { SetValue (FalseColorProperty, value); }
		}

		public Brush NullColor
		{
			get { return (Brush)GetValue (NullColorProperty); }
			set { SetValue (NullColorProperty, value); }
		}

		public ThreeStateLabel()
		{
			InitializeComponent();

			this.DataContext = viewModel;
			// StateChanged reads only its source argument, so empty event args are enough here.
			// Without this call the view model would keep its initial "?" text and no colour.
			StateChanged (this, default (DependencyPropertyChangedEventArgs));
		}

		/// <summary>
		/// Reads the current value of every property on each call. Changing FalseText while State
		/// is true therefore just rewrites the true pair again. Example: State null with defaults
		/// gives Text "?" and Color null.
		/// </summary>
		static void StateChanged (DependencyObject source, DependencyPropertyChangedEventArgs args)
		{
			// The cast holds because these callbacks are registered only with ThreeStateLabel as
			// the owner type.
			var labelView = (ThreeStateLabel)source;

			switch (labelView.State)
			{
			case true : labelView.viewModel.SetState (labelView.TrueColor, labelView.TrueText); break;
			case false: labelView.viewModel.SetState (labelView.FalseColor, labelView.FalseText); break;
			case null : labelView.viewModel.SetState (labelView.NullColor, labelView.NullText); break;
			}
		}
	}
}
