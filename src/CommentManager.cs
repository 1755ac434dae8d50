/*
 * Offers the local player four localized comment choices per round (one from pool A, two from pool
 * B and one from pool C) and forwards the chosen one to GameManager as a text key. Each pool keeps
 * a list of the indices it has already shown, so a choice does not repeat until that pool is used
 * up. The list is then cleared and starts over. drawComments fills the texts, sendComment reports
 * a pick, and resetComments wipes all history.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class CommentManager : MonoBehaviour {
	public static CommentManager instance;
	public Canvas CommentCanvas;
	public TextMeshProUGUI[] Comments;
	public Button ReloadButton;
	/// <summary>
	/// Pool sizes. Indices are drawn from 1 to these values inclusive and become keys such as
	/// "CommentA17".
	/// </summary>
	int commentsA = 23, commentsB = 8, commentsC = 25;
	/// <summary>
	/// 0 means nothing has been drawn yet, and it forces the draw loops below to pick at least
	/// once.
	/// </summary>
	int commentAselected, commentB1selected, commentB2selected, commentCselected;
	List<string> comments;
	List<int> commentsAused = new List<int> {}, commentsBused = new List<int> {}, commentsCused = new List<int> {};
	bool alreadyDraw;
	void Start() {
		if(instance == null) {
			DontDestroyOnLoad(this.gameObject);
			instance = this;
		}
		drawComments();
	}
	public void drawComments() {
		alreadyDraw = false;
		comments = new List<string> {};
		commentAselected = 0;
		commentB1selected = 0;
		commentB2selected = 0;
		commentCselected = 0;
		System.Random random = new System.Random();
		string commentToSearch = "";
		// comment A
		if(commentsAused.Count == commentsA) {
			commentsAused = new List<int> {};
		}
		// Picks again until it finds an unused index: random.Next(1, commentsA + 1) yields 1 to
		// 23. The reset just above ensures that a free index exists.
		while(commentAselected == 0 || commentsAused.Contains(commentAselected)) {
			commentAselected = random.Next(1, commentsA + 1);
		}
		commentToSearch = "CommentA" + commentAselected;
		comments.Add(LocalizedText.instance.GetTextByString(commentToSearch));
		commentsAused.Add(commentAselected);
		// comment B
		if(commentsBused.Count == commentsB) {
			commentsBused = new List<int> {};
		}
		while(commentB1selected == 0 || commentsBused.Contains(commentB1selected)) {
			commentB1selected = random.Next(1, commentsB + 1);
		}
		commentToSearch = "CommentB" + commentB1selected;
		comments.Add(LocalizedText.instance.GetTextByString(commentToSearch));
		commentsBused.Add(commentB1selected);
		// comment C
		if(commentsCused.Count == commentsC) {
			commentsCused = new List<int> {};
		}
		while(commentCselected == 0 || commentsCused.Contains(commentCselected)) {
			commentCselected = random.Next(1, commentsC + 1);
		}
		commentToSearch = "CommentC" + commentCselected;
		comments.Add(LocalizedText.instance.GetTextByString(commentToSearch));
		commentsCused.Add(commentCselected);
		// comment B
		if(commentsBused.Count == commentsB) {
			commentsBused = new List<int> {};
		}
		// Starting from B1, which was just marked used, forces at least one draw, so B2 normally
		// differs from B1 within a round.
		commentB2selected = commentB1selected;
		while(commentsBused.Contains(commentB2selected)) {
			commentB2selected = random.Next(1, commentsB + 1);
		}
		commentToSearch = "CommentB" + commentB2selected;
		comments.Add(LocalizedText.instance.GetTextByString(commentToSearch));
		commentsBused.Add(commentB2selected);

		printComments();
	}
	/// <summary>
	/// Draws a fresh set of four options and makes ReloadButton non-interactable.
	/// </summary>
	public void reDrawComments() {
		if(!alreadyDraw) {
			alreadyDraw = true;
			if(commentsBused.Count == commentsB) {
				commentsBused = new List<int> {};
			}
			drawComments();
			ReloadButton.interactable = false;
		}
	}
	/// <summary>
	/// Comments[i] receives comments[i] in draw order A, B1, C, B2, so the text slots must follow
	/// that order and number no more than four.
	/// </summary>
	void printComments() {
		int i = 0;
		foreach(TextMeshProUGUI comment in Comments) {
			comment.text = comments[i];
			i++;
		}
	}
	/// <summary>
	/// type is the slot name. B1 and B2 both map to pool B, so picking B2 with index 5 sends
	/// "CommentB5". An unknown type leaves selected at 0.
	/// </summary>
	public void sendComment(string type) {
		hideCommentCanvas();
		int selected = 0;
		switch(type) {
			case "A":
			selected = commentAselected;
			break;
			case "B1":
			type = "B";
			selected = commentB1selected;
			break;
			case "B2":
			type = "B";
			selected = commentB2selected;
			break;
			case "C":
			selected = commentCselected;
			break;
		}
		GameManager.instance.sendComment("Comment" + type + selected);
	}
	/// <summary>
	/// Besides hiding the canvas, turns off any visible "Button" under "Comment" children of
	/// AlertGameDialog.
	/// </summary>
	public void hideCommentCanvas() {
		CommentCanvas.gameObject.SetActive(false);
		foreach(Transform child in CommentCanvas.transform.Find("AlertGameDialog").transform) {
			if(child.name.Equals("Comment") && child.transform.Find("Button").gameObject.activeSelf) {
				child.transform.Find("Button").gameObject.SetActive(false);
			}
		}
	}
	/// <summary>
	/// Clears every history list, so the next draw may repeat any comment.
	/// </summary>
	public void resetComments() {
		commentAselected = 0;
		commentB1selected = 0;
		commentB2selected = 0;
		commentCselected = 0;
		commentsAused = new List<int> {};
		commentsBused = new List<int> {};
		commentsCused = new List<int> {};
	}
}
