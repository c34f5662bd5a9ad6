/*
 * Runs the color-and-shape parent gate. Each round shuffles the configured colors and shapes onto
 * the buttons, takes one button at random as the target, and shows a localized instruction naming
 * its color and shape. Both label words arrive through StringChanged callbacks into a shared
 * argument array, and the instruction is built once both are set. A correct click raises
 * OnInstructionAchieved; a wrong one logs a retry event and starts a new round.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;
using valrovia.ViewSystem;

namespace TellaRel
{
	public class ParentGateView : View
	{
		public Action OnInstructionAchieved;
		public Action OnClose;

		[SerializeField]
		private Button closeButton;

		[SerializeField]
		private Text instruction;

		[SerializeField]
		private ParentGateButton[] buttons;

		[SerializeField]
		private RectTransform centeredContent;

		[SerializeField]
		private ColorChoice[] colors;

		[SerializeField]
		private ShapeChoice[] shapes;

		[SerializeField]
		private LocalizedString instructionLabel;

		[SerializeField]
		private bool randomize;

		ColorChoice colorChoice;
		ShapeChoice shapeChoice;
		/// <summary>
		/// Slot 0 holds the color word and slot 1 the shape word. The array is replaced each round,
		/// so words from the previous round don't count toward the new instruction.
		/// </summary>
		object[] arguments = new object[2];

        private int retries;

		[Serializable]
		class ColorChoice
		{
			public Color color;
			public LocalizedString label;
		}

		[Serializable]
		class ShapeChoice
		{
			public Sprite shape;
			public LocalizedString label;
		}

		TellaRelManager ralvania;

		public override void Start()
		{
			base.Start();
			ralvania = FindObjectOfType<TellaRelManager>();
			// In portrait, the vertical size delta becomes 900 minus the current rect height; for
			// example, a 1200-tall rect gets -300.
			if (Screen.height > Screen.width)
			{
				centeredContent.sizeDelta = new Vector2(centeredContent.sizeDelta.x, -(centeredContent.rect.height - 900));
			}
		}

		public void ToggleCloseButton(bool active)
		{
			closeButton.gameObject.SetActive(active);
		}

		public void OnDestroy()
		{
			instructionLabel.StringChanged -= RefreshInstruction;
			if (colorChoice != null)
			{
				colorChoice.label.StringChanged -= RefreshColorChoice;
			}
			if (shapeChoice != null)
			{
				shapeChoice.label.StringChanged -= RefreshShapeChoice;
			}
			RemoveListeners();
		}

		/// <summary>
		/// Each show starts a fresh round; hiding only detaches the click handlers.
		/// </summary>
		public override IEnumerator SetVisibleAnimation(bool visible)
		{
			if (visible)
			{
				RequestInstruction();
			}
			else
			{
				RemoveListeners();
			}
			return base.SetVisibleAnimation(visible);
		}

		private void AddListeners()
		{
			foreach (ParentGateButton button in buttons)
			{
				button.OnClick += OnButtonClick;
			}

			closeButton.onClick.AddListener(OnCloseButtonClick);
		}

		private void RemoveListeners()
		{
			foreach (ParentGateButton button in buttons)
			{
				button.OnClick -= OnButtonClick;
			}

			closeButton.onClick.RemoveListener(OnCloseButtonClick);
		}

		private void OnCloseButtonClick()
		{
			OnClose?.Invoke();
		}

		private void OnButtonClick(ParentGateButton button)
		{
			// Detaching first makes further clicks in this round do nothing; a miss reattaches the
			// handlers through RequestInstruction.
			RemoveListeners();
			// Any button with the target's sprite and color counts, including a second button that
			// got the same pair when the arrays wrap.
			if (button.Shape == shapeChoice.shape && button.Color == colorChoice.color)
			{
				OnInstructionAchieved?.Invoke();
                retries = 0;
			}
            else
            {
                retries++;
                ralvania
                ?.Analytics
                .LogEvent("Parental Gate Retry", new System.Collections.Generic.Dictionary<string, object>()
                {
                    {"retries:",retries.ToString()},
                    {"requested_shape",shapeChoice.shape.name},
                    {"wrongly_chosen_shape",button.Shape.name}
                    });
				RequestInstruction();
			}
		}

		public void RequestInstruction()
		{
			AddListeners();
			instruction.text = string.Empty;
			arguments = new object[2];
			ShuffleColors();
			ShuffleShapes();

			ParentGateButton button = buttons.GetRandomElement();
			// The previous round's labels stop filling in the arguments, which keeps exactly one
			// handler per label across rounds.
			if (colorChoice != null)
			{
				colorChoice.label.StringChanged -= RefreshColorChoice;
			}
			if (shapeChoice != null)
			{
				shapeChoice.label.StringChanged -= RefreshShapeChoice;
			}
			// The target choices are looked up from the button's own values, which the shuffles
			// above just took from these arrays.
			colorChoice = colors.First(c => c.color == button.Color);
			shapeChoice = shapes.First(s => s.shape == button.Shape);

			colorChoice.label.StringChanged += RefreshColorChoice;
			colorChoice.label.RefreshString();

			shapeChoice.label.StringChanged += RefreshShapeChoice;
			shapeChoice.label.RefreshString();		
		}

		void TryBuildInstruction()
		{
			// Whichever label callback arrives second builds the instruction.
			if (arguments[0] == null || arguments[1] == null)
			{
				return;
			}
			instructionLabel.Arguments = arguments;
			// Removing before adding keeps a single RefreshInstruction subscription.
			instructionLabel.StringChanged -= RefreshInstruction;
			instructionLabel.StringChanged += RefreshInstruction;
			instructionLabel.RefreshString();
		}

		void RefreshInstruction(string value)
		{
			instruction.text = value;
		}

		void RefreshColorChoice(string value)
		{
			// For example, a font size of 30 and the word "red" give <size=36><b>RED</b></size>.
			arguments[0] = "<size=" + (instruction.fontSize * 1.2f).ToString() + "><b>" + value.ToUpper() + "</b></size>";
			TryBuildInstruction();
		}

		public void ShuffleColors()
		{
			colors.Shuffle();
			for (int i = 0; i < buttons.Length; i++)
			{
				// With more buttons than colors the index wraps: 6 buttons over 4 colors give
				// buttons 4 and 5 the first two shuffled colors.
				buttons[i].Color = colors[i % colors.Length].color;
			}
		}

		void RefreshShapeChoice(string value)
		{
			arguments[1] = "<size=" + (instruction.fontSize * 1.2f).ToString() + "><b>" + value.ToUpper() + "</b></size>";
			TryBuildInstruction();
		}

		public void ShuffleShapes()
		{
			shapes.Shuffle();
			for (int i = 0; i < buttons.Length; i++)
			{
				buttons[i].Shape = shapes[i % shapes.Length].shape;
			}
		}

		/// <summary>
		/// Ticking randomize in the Inspector reshuffles the buttons once and clears the flag.
		/// </summary>
		void OnValidate()
		{
			if (randomize)
			{
				randomize = false;
				ShuffleColors();
				ShuffleShapes();
			}
		}
	}
}
