using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using MelraVex.Animation.Effects;

namespace MelraVex.UI
{
    /// <summary>
    /// Factory for the UI that every screen, the board and the animations build at runtime: plain
    /// panels and texts, layout elements, outlines, and the card faces. Card faces carry no Button;
    /// callers that need clicks add their own.
    /// </summary>
    public static class CardRenderer
    {
        /// <summary>
        /// A RectTransform with an Image, left white for the caller to colour.
        /// </summary>
        public static GameObject CreatePanel(Transform parent, string name, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            go.GetComponent<RectTransform>().sizeDelta = size;
            return go;
        }

        public static GameObject CreateText(Transform parent, string name, string text, int fontSize,
            Color color, TextAnchor alignment, FontStyle style = FontStyle.Normal)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            Text t = go.GetComponent<Text>();
            // A Text made at runtime has no font and draws nothing until it gets one.
            t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            t.text = text;
            t.fontSize = fontSize;
            t.color = color;
            t.alignment = alignment;
            t.fontStyle = style;
            return go;
        }

        /// <summary>
        /// Reuses the object's LayoutElement if it has one. A size of -1 leaves that size as it is.
        /// </summary>
        public static LayoutElement AddLayoutElement(GameObject go, float preferredWidth = -1, float preferredHeight = -1)
        {
            LayoutElement le = go.GetComponent<LayoutElement>();
            if (le == null) le = go.AddComponent<LayoutElement>();
            if (preferredWidth >= 0) le.preferredWidth = preferredWidth;
            if (preferredHeight >= 0) le.preferredHeight = preferredHeight;
            return le;
        }

        public static void AddOutline(GameObject go, Color color, float distance)
        {
            Outline outline = go.AddComponent<Outline>();
            outline.effectColor = color;
            outline.effectDistance = new Vector2(distance, -distance);
        }

        // ==================== CARDS ====================

        /// <summary>
        /// A face-up card, 140x196, for the hand, the modal preview and the animations: name, cost
        /// pips, art, type line, keywords and, for armies, attack/defense as printed.
        /// </summary>
        public static GameObject CreateHandCard(CardData card, Transform parent)
        {
            var frame = ColorUtil.FrameColors[card.primaryColor];
            Color fg = ColorUtil.GetFgColor(card.primaryColor);
            GameObject go = CreatePanel(parent, $"Card_{card.name}", new Vector2(140, 196));
            go.GetComponent<Image>().color = frame.bg;
            AddOutline(go, frame.fg, 2f);
            AddLayoutElement(go, 140, 196);

            Place(CreateText(go.transform, "Name", card.name, 12, fg, TextAnchor.MiddleLeft, FontStyle.Bold),
                0.05f, 0.89f, 0.95f, 0.98f);

            GameObject cost = new GameObject("Cost", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            cost.transform.SetParent(go.transform, false);
            var costLayout = cost.GetComponent<HorizontalLayoutGroup>();
            costLayout.childForceExpandWidth = false; costLayout.childForceExpandHeight = false;
            costLayout.spacing = 2; costLayout.childAlignment = TextAnchor.MiddleRight;
            Place(cost, 0.05f, 0.80f, 0.95f, 0.89f);
            CreateCostIcons(card.manaCost, cost.transform, 16, card.colorlessCost);

            // Without art the art box keeps the frame's bright tone.
            GameObject art = CreatePanel(go.transform, "Art", Vector2.zero);
            Sprite sprite = LoadArt(card.artFilename);
            if (sprite != null)
            {
                art.GetComponent<Image>().sprite = sprite;
                art.GetComponent<Image>().preserveAspect = true;
            }
            else
            {
                art.GetComponent<Image>().color = frame.fg;
            }
            Place(art, 0.06f, 0.48f, 0.94f, 0.79f);

            string typeLine = ColorUtil.TypeNames[card.cardType];
            if (!string.IsNullOrEmpty(card.subtype)) typeLine += $" - {card.subtype}";
            Place(CreateText(go.transform, "Type", typeLine, 9, fg, TextAnchor.MiddleLeft, FontStyle.Italic),
                0.05f, 0.40f, 0.95f, 0.48f);

            GameObject textBox = CreatePanel(go.transform, "TextBox", Vector2.zero);
            textBox.GetComponent<Image>().color = ColorUtil.Parchment;
            Place(textBox, 0.06f, 0.13f, 0.94f, 0.39f);
            Place(CreateText(textBox.transform, "Keywords", string.Join(", ", card.keywords), 9,
                ColorUtil.TextBlack, TextAnchor.UpperLeft), 0.05f, 0.05f, 0.95f, 0.95f);

            if (card.cardType == CardType.Army)
                Place(CreateText(go.transform, "Stats", $"{card.attack}/{card.defense}", 13, fg,
                    TextAnchor.MiddleRight, FontStyle.Bold), 0.5f, 0.01f, 0.94f, 0.12f);
            return go;
        }

        /// <summary>
        /// An army on the battlefield, sized by the lane's grid: name, art, keywords, attack and
        /// remaining defense as the instance computes them, and a marker while it is exhausted.
        /// It gets no Outline of its own, so the one BoardBuilder adds is the one KeepGlowEffect
        /// finds.
        /// </summary>
        public static GameObject CreateBoardArmy(CardInstance army, Transform parent)
        {
            var frame = ColorUtil.FrameColors[army.data.primaryColor];
            Color fg = ColorUtil.GetFgColor(army.data.primaryColor);
            GameObject go = CreatePanel(parent, $"Army_{army.data.name}", new Vector2(70, 98));
            // An exhausted army is drawn at half alpha.
            go.GetComponent<Image>().color = army.isExhausted ? new Color(frame.bg.r, frame.bg.g, frame.bg.b, 0.5f) : frame.bg;

            Place(CreateText(go.transform, "Name", army.data.name, 8, fg, TextAnchor.MiddleCenter, FontStyle.Bold),
                0.04f, 0.84f, 0.96f, 0.98f);

            GameObject art = CreatePanel(go.transform, "Art", Vector2.zero);
            Sprite sprite = LoadArt(army.data.artFilename);
            if (sprite != null)
            {
                art.GetComponent<Image>().sprite = sprite;
                art.GetComponent<Image>().preserveAspect = true;
            }
            else
            {
                art.GetComponent<Image>().color = frame.fg;
            }
            Place(art, 0.08f, 0.52f, 0.92f, 0.83f);

            Place(CreateText(go.transform, "Keywords", string.Join(", ", army.data.keywords), 7, fg,
                TextAnchor.MiddleCenter), 0.04f, 0.34f, 0.96f, 0.51f);

            if (army.isExhausted)
                Place(CreateText(go.transform, "Exhausted", "Erschoepft", 7, ColorUtil.AccentRed,
                    TextAnchor.MiddleCenter, FontStyle.Bold), 0.04f, 0.20f, 0.96f, 0.33f);

            Place(CreateText(go.transform, "Stats", $"{army.BaseAttack}/{army.EffectiveDefense}", 11, fg,
                TextAnchor.MiddleCenter, FontStyle.Bold), 0.04f, 0.02f, 0.96f, 0.19f);
            return go;
        }

        /// <summary>
        /// A face-down card, 44x62 so it fits the low hand strip of a hidden hand.
        /// </summary>
        public static GameObject CreateHiddenCard(Transform parent)
        {
            GameObject go = CreatePanel(parent, "HiddenCard", new Vector2(44, 62));
            AddOutline(go, ColorUtil.BgBorder, 1f);
            AddLayoutElement(go, 44, 62);
            Sprite back = LoadCardBack();
            if (back != null)
            {
                go.GetComponent<Image>().sprite = back;
                go.GetComponent<Image>().preserveAspect = true;
            }
            else
            {
                // The same brown as the deck pile without its back, marked so the card reads as
                // face down.
                go.GetComponent<Image>().color = new Color(0.2f, 0.15f, 0.1f);
                Place(CreateText(go.transform, "Back", "?", 20, ColorUtil.GoldAccent, TextAnchor.MiddleCenter,
                    FontStyle.Bold), 0.05f, 0.05f, 0.95f, 0.95f);
            }
            return go;
        }

        /// <summary>
        /// The bar in a keep slot: name, health as current/max over a bar, and whether the keep is
        /// activated or hidden. When its ability can be used now it glows gold and says so.
        /// BoardBuilder stretches it over the slot.
        /// </summary>
        public static GameObject CreateKeepBar(KeepState keep, Transform parent, bool canUseAbility)
        {
            GameObject go = CreatePanel(parent, "KeepBar", Vector2.zero);
            Color bg = ColorUtil.KeepHidden;
            if (keep.IsDestroyed) bg = ColorUtil.KeepDestroyed;
            else if (keep.isActivated || keep.isRevealed) bg = ColorUtil.KeepRevealed;
            go.GetComponent<Image>().color = bg;

            Place(CreateText(go.transform, "Name", keep.name, 11, ColorUtil.TextLight, TextAnchor.MiddleLeft,
                FontStyle.Bold), 0.02f, 0.5f, 0.6f, 0.95f);

            // Health bar: the fill's width is the share of health left, green above half, yellow
            // above a quarter, red below.
            float ratio = Mathf.Clamp01((float)keep.currentHealth / keep.maxHealth);
            GameObject bar = CreatePanel(go.transform, "Health", Vector2.zero);
            bar.GetComponent<Image>().color = ColorUtil.BgDark;
            Place(bar, 0.02f, 0.1f, 0.98f, 0.45f);
            GameObject fill = CreatePanel(bar.transform, "Fill", Vector2.zero);
            fill.GetComponent<Image>().color = ratio > 0.5f ? ColorUtil.KeepHealthGreen
                : ratio > 0.25f ? ColorUtil.KeepHealthYellow : ColorUtil.KeepHealthRed;
            Place(fill, 0f, 0f, ratio, 1f);
            Place(CreateText(bar.transform, "Label", $"{keep.currentHealth}/{keep.maxHealth}", 10, Color.white,
                TextAnchor.MiddleCenter, FontStyle.Bold), 0.02f, 0f, 0.98f, 1f);

            Place(CreateText(go.transform, "Status", keep.isActivated ? "Activated" : "Hidden", 9,
                ColorUtil.TextGray, TextAnchor.MiddleRight), 0.6f, 0.5f, 0.8f, 0.95f);

            if (canUseAbility)
            {
                Place(CreateText(go.transform, "Ability", "Ability", 9, ColorUtil.GoldAccent, TextAnchor.MiddleRight,
                    FontStyle.Bold), 0.8f, 0.5f, 0.98f, 0.95f);
                AddOutline(go, ColorUtil.GoldAccent, 3f);
                go.AddComponent<KeepGlowEffect>();
            }
            return go;
        }

        // ==================== MANA ====================

        /// <summary>
        /// One colour of the mana pool: a pip in the colour's tones with the amount and its name.
        /// </summary>
        public static GameObject CreateManaIcon(CardColor color, int amount, Transform parent)
        {
            var pip = ColorUtil.PipColors[color];
            GameObject go = CreatePanel(parent, $"Mana_{ColorUtil.ColorNames[color]}", new Vector2(64, 22));
            go.GetComponent<Image>().color = pip.bg;
            AddOutline(go, pip.stroke, 1f);
            AddLayoutElement(go, 64, 22);
            Place(CreateText(go.transform, "Label", $"{amount} {ColorUtil.ColorNames[color]}", 10,
                ColorUtil.GetPipIconColor(color), TextAnchor.MiddleCenter, FontStyle.Bold), 0f, 0f, 1f, 1f);
            return go;
        }

        /// <summary>
        /// One square pip per part of a cost, in the order and labels of CardData.CostString: the
        /// colourless part first as "nF" on a plain pip, then each colour as count and initial.
        /// The parent is expected to lay them out.
        /// </summary>
        public static void CreateCostIcons(Dictionary<CardColor, int> cost, Transform parent, float size, int colorless)
        {
            if (colorless > 0)
                CreatePip(parent, "Cost_Colorless", $"{colorless}F", ColorUtil.GenericPipColors, ColorUtil.TextBlack, size);
            foreach (var kv in cost)
            {
                if (kv.Value > 0)
                    CreatePip(parent, $"Cost_{ColorUtil.ColorNames[kv.Key]}", $"{kv.Value}{ColorUtil.ColorNames[kv.Key][0]}",
                        ColorUtil.PipColors[kv.Key], ColorUtil.GetPipIconColor(kv.Key), size);
            }
        }

        // ==================== ASSETS ====================

        /// <summary>
        /// Null when the sprite is missing; callers fall back to a plain colour.
        /// </summary>
        public static Sprite LoadCardBack()
        {
            return Resources.Load<Sprite>("CardBack");
        }

        public static Sprite LoadArt(string artFilename)
        {
            return Resources.Load<Sprite>($"Art/{artFilename}");
        }

        // ==================== UTILS ====================

        static void CreatePip(Transform parent, string name, string label, (Color bg, Color stroke) colors, Color textColor, float size)
        {
            GameObject go = CreatePanel(parent, name, new Vector2(size, size));
            go.GetComponent<Image>().color = colors.bg;
            AddOutline(go, colors.stroke, 1f);
            AddLayoutElement(go, size, size);
            Place(CreateText(go.transform, "Label", label, (int)(size * 0.5f), textColor, TextAnchor.MiddleCenter,
                FontStyle.Bold), 0f, 0f, 1f, 1f);
        }

        /// <summary>
        /// Spans the object over the given share of its parent, e.g. 0, 0.5, 1, 1 for the upper
        /// half.
        /// </summary>
        static void Place(GameObject go, float xMin, float yMin, float xMax, float yMax)
        {
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(xMin, yMin);
            rect.anchorMax = new Vector2(xMax, yMax);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
