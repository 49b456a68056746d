// Stand-in for the game: the tutorial with its instructor (speech and a hand that spawns, grabs
// and carries things), its turrets, its course list and the escape sequence.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Talker
{
    private float remaining;
    public string line;
    public bool Finished => remaining <= 0f;

    public void Say(string text)
    {
        line = text;
        remaining = (text?.Length ?? 0) / 30f + 0.5f;
        Debug.Log("Instructor: " + text);
    }

    public void Tick(float deltaTime) => remaining -= deltaTime;
    public void Skip() => remaining = 0f;
}

public class Turret : MonoBehaviour
{
    public float timeSinceFired = 1000f;
    private void Update() => timeSinceFired += Time.deltaTime;

    public void Fire()
    {
        timeSinceFired = 0f;
        Sound.Play("turretshot", transform.position);
    }
}

public abstract class TutorialCourse : MonoBehaviour
{
    public static TutorialHandler tutorial;
    public static Body body;

    public virtual string LocaleName() => GetType().Name.ToLowerInvariant();
    public abstract IEnumerator Sequence();
}

public class EscapeCourse : TutorialCourse
{
    public override string LocaleName() => "escapecourse";

    public override IEnumerator Sequence()
    {
        tutorial.Speak("Turrets are online. Run!");
        yield return new WaitUntil(() => tutorial.finishedTalking);
        tutorial.escapeSequenceActive = false;
    }
}

public class TutorialHandler : MonoBehaviour
{
    public static TutorialHandler main;
    // The courses the tutorial offers, in menu order.
    public static readonly List<Type> courses = new List<Type> { typeof(EscapeCourse) };

    public bool forcePlayerAlive, checkForEscape, escapeSequenceActive, showHealthPanelHighlight, showUiHighlight;
    public string objectToCreate = "";
    public GameObject lastSpawnedObject;
    public (Transform, Vector2) grabInfo;
    public Vector2 handPos, handPosCurrent;
    public float handSpeed = 30f;
    public List<Turret> turrets = new List<Turret>();
    public Talker speakerTalker = new Talker();
    public TutorialCourse currentCourse;

    public bool finishedTalking => speakerTalker.Finished;

    private void Awake()
    {
        main = this;
        handPos = handPosCurrent = (Vector2)transform.position + Vector2.up * 8f;
        GameObject turret = new GameObject("Turret");
        turret.transform.position = (Vector2)transform.position + new Vector2(-20f, 6f);
        turrets.Add(turret.AddComponent<Turret>());
    }

    // Courses open once the basic tutorial has been finished.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CourseUnlocked(Type course) => course == typeof(EscapeCourse) || PlayerPrefs.GetInt("tutorialfinished", 0) == 1;

    public bool TryStartCourse(string name)
    {
        Type course = courses.FirstOrDefault(type => ((TutorialCourse)Activator.CreateInstance(type)).LocaleName() == name);
        if (course == null) { Debug.Log("No course named '" + name + "'."); return false; }
        if (!CourseUnlocked(course)) { Debug.Log("The course '" + name + "' is locked."); return false; }
        StartCourse(course);
        return true;
    }

    public void StartCourse<T>() where T : TutorialCourse => StartCourse(typeof(T));

    public void StartCourse(Type course)
    {
        if (currentCourse != null) EndCourse();
        TutorialCourse.tutorial = this;
        TutorialCourse.body = PlayerCamera.main.body;
        currentCourse = (TutorialCourse)gameObject.AddComponent(course);
        currentCourse.StartCoroutine(currentCourse.Sequence());
    }

    public void EndCourse()
    {
        if (currentCourse != null) Destroy(currentCourse);
        currentCourse = null;
    }

    public void Speak(string text) => speakerTalker.Say(text);

    public void Ungrab() => grabInfo = default;

    private void Update()
    {
        speakerTalker.Tick(Time.deltaTime);
        handPosCurrent = Vector2.MoveTowards(handPosCurrent, handPos, handSpeed * Time.deltaTime);
        if (grabInfo.Item1 != null) grabInfo.Item1.position = handPosCurrent + grabInfo.Item2;
        if (!string.IsNullOrEmpty(objectToCreate))
        {
            lastSpawnedObject = Utils.Create(objectToCreate, handPosCurrent);
            objectToCreate = "";
            if (lastSpawnedObject != null) grabInfo = (lastSpawnedObject.transform, Vector2.zero);
        }
        if (forcePlayerAlive && TutorialCourse.body != null && !TutorialCourse.body.alive)
        {
            TutorialCourse.body.alive = TutorialCourse.body.conscious = true;
            TutorialCourse.body.brainHealth = TutorialCourse.body.bloodVolume = 100f;
        }
    }
}
