// Stands in for Android.Hardware.ISensorEventListener (Mono.Android).
namespace Android.Hardware
{
    public interface ISensorEventListener
    {
        void OnAccuracyChanged(Sensor sensor, SensorStatus accuracy);

        void OnSensorChanged(SensorEvent e);
    }
}
