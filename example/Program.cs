using UnityEngine;

// The start: what the game's scene holds, then the host loop that plays it.
var go = new GameObject("GameManager");
go.AddComponent<MelraVex.GameManager>();
Host.Run(System.Console.In, System.Console.Out);
