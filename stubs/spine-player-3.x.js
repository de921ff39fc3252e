/* Stand-in for the Spine 3.7/3.8 web player, which no package registry serves: it renders nothing.
   It reads the skeleton from config.rawDataURIs and shows what it holds as text. */
var spine = (function () {
  function decode(uri) {
    var bin = atob(uri.slice(uri.indexOf(",") + 1));
    var bytes = new Uint8Array(bin.length);
    for (var i = 0; i < bin.length; i++) bytes[i] = bin.charCodeAt(i);
    return bytes;
  }

  function SpinePlayer(parent, config) {
    if (typeof parent === "string") parent = document.getElementById(parent);
    this.dom = document.createElement("pre");
    parent.appendChild(this.dom);
    var url = config.jsonUrl || config.skelUrl || config.binaryUrl;
    var lines = ["Spine 3.x 网页播放器未随本工具提供，以下是骨架内容："];
    try {
      var uri = (config.rawDataURIs || {})[url];
      if (!uri) throw new Error("找不到骨架文件：" + url);
      var bytes = decode(uri);
      if (/\.json$/i.test(url)) {
        var data = JSON.parse(new TextDecoder().decode(bytes));
        lines.push("版本：" + data.skeleton.spine);
        lines.push("骨骼：" + (data.bones || []).length + "，插槽：" + (data.slots || []).length);
        lines.push("动画：" + Object.keys(data.animations || {}).join("，"));
      } else {
        lines.push("二进制骨架：" + bytes.length + " 字节");
      }
    } catch (e) {
      this.dom.textContent = lines[0];
      if (config.error) config.error(this, String(e.message || e));
      return;
    }
    this.dom.textContent = lines.join("\n");
    if (config.success) config.success(this);
  }

  SpinePlayer.prototype.dispose = function () {
    if (this.dom.parentNode) this.dom.parentNode.removeChild(this.dom);
  };

  return { SpinePlayer: SpinePlayer };
})();
